/*
 * Tests LicenseGate, LocalLicenseStorage and the free-tier cap in BatchExportPlanner. Refused
 * licences are built at run time with a fresh Ed25519 key. Trial timing is checked through
 * TrialOrFree with explicit times, and the storage test works under a new temporary folder.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SheetBridge.Core.BatchExport;
using SheetBridge.Core.Licensing;
using SheetBridge.Revit.Services;
using Xunit;

namespace SheetBridge.Tests;

public class LicensingTests
{
    /// <summary>
    /// A licence signed by a key made here, which is not the gate's.
    /// </summary>
    private static (string Payload, string Signature) SignWithOtherKey(string payloadJson)
    {
        // A fresh key pair on each call gives a valid Ed25519 signature that does not match the
        // gate's key.
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var keys = generator.GenerateKeyPair();
        var signer = new Ed25519Signer();
        signer.Init(true, (Ed25519PrivateKeyParameters)keys.Private);
        // The signature covers the UTF-8 bytes of the JSON, and both parts are returned as base64.
        byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
        signer.BlockUpdate(payload, 0, payload.Length);
        return (Convert.ToBase64String(payload), Convert.ToBase64String(signer.GenerateSignature()));
    }

    public static IEnumerable<object[]> RefusedLicences()
    {
        var (payload, signature) = SignWithOtherKey("{\"licensee\":\"Office\",\"expires\":\"2099-12-31\"}");
        // First case: a JSON envelope signed correctly, but by the other key. Second: the
        // dot-joined payload.signature form, with the payload changed to a later expiry so the
        // signature no longer fits it. Third: plain text in no licence format.
        yield return new object[] { $"{{\"payload\":\"{payload}\",\"signature\":\"{signature}\"}}", "signature" };
        string tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"licensee\":\"Office\",\"expires\":\"2199-12-31\"}"));
        yield return new object[] { $"{tampered}.{signature}", "signature" };
        yield return new object[] { "not a licence at all", "neither" };
    }

    [Theory]
    [MemberData(nameof(RefusedLicences))]
    public void Gate_refuses_a_foreign_tampered_or_unreadable_licence_with_a_reason(string raw, string reasonPart)
    {
        var entitlement = new LicenseGate().Evaluate(raw);

        Assert.NotEqual(LicenseTierMode.Licensed, entitlement.Mode);
        Assert.Contains(reasonPart, entitlement.RefusalReason);
    }

    [Fact]
    public void Without_a_licence_the_trial_runs_fourteen_days_from_its_recorded_start_then_the_free_tier_applies()
    {
        // With no licence the result depends on this machine's recorded trial start, so only
        // consistency is checked: unlimited exactly when in trial.
        var current = new LicenseGate().Evaluate(null);
        Assert.Null(current.RefusalReason);
        Assert.Equal(current.Mode == LicenseTierMode.Trial, current.IsUnlimited);
        Assert.InRange(current.TrialDaysRemaining, 0, LicenseGate.TrialDays);

        var now = DateTime.UtcNow;
        // A trial started 3.5 days ago has 14 − 3.5 = 10.5 days left, reported as 11.
        var trial = LicenseGate.TrialOrFree(now.AddDays(-3.5), now, null);
        Assert.Equal((LicenseTierMode.Trial, true, 11), (trial.Mode, trial.IsUnlimited, trial.TrialDaysRemaining));

        // A start 14 days back has used up the trial, and a start one day ahead is not honoured
        // either; both give the free tier of 25 sheets and 50 rows.
        foreach (var start in new[] { now.AddDays(-14), now.AddDays(1) })
        {
            var free = LicenseGate.TrialOrFree(start, now, null);
            Assert.Equal((LicenseTierMode.Free, false, 25, 50), (free.Mode, free.IsUnlimited, free.MaxBatchExportSheets, free.MaxExcelSyncRows));
        }
    }

    [Fact]
    public void Storage_reads_the_user_licence_before_the_machine_licence_and_clears_only_the_user_one()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string user = Path.Combine(dir, "user", "a.sblic");
        string machine = Path.Combine(dir, "machine.sblic");
        File.WriteAllText(machine, "MACHINE\n");
        var storage = new LocalLicenseStorage(user, machine);

        // SaveLicense trims the text and creates the user folder, which does not exist yet.
        storage.SaveLicense("  USER  ");
        Assert.Equal(("USER", user), (storage.ResolveActiveLicense().Content, storage.ResolveActiveLicense().SourcePath));

        // A user file of only spaces counts as absent, so the machine licence is read, trimmed of
        // its newline.
        File.WriteAllText(user, "   ");
        Assert.Equal("MACHINE", storage.ReadSavedLicense());

        // The machine file is deleted by hand, so the final null shows that ClearLicense removed
        // the user licence.
        storage.ClearLicense();
        File.Delete(machine);
        Assert.Null(storage.ReadSavedLicense());
    }

    [Fact]
    public void Free_tier_cap_truncates_a_batch_plan_to_its_first_sheets()
    {
        var sheets = Enumerable.Range(1, 30)
            .Select(i => new SheetExportSource { ElementId = i, SheetNumber = $"A{i:000}", SheetName = "Plan" })
            .ToList();

        // A default LicenseEntitlement applies the free cap of 25: of 30 sheets, A001 to A025 are
        // planned and 5 are skipped.
        var plan = new BatchExportPlanner().BuildPlan(sheets, new BatchExportOptions(), new LicenseEntitlement());

        Assert.Equal(25, plan.Items.Count);
        Assert.Equal("A025", plan.Items[^1].SheetNumber);
        Assert.True(plan.WasQuotaTruncated);
        Assert.Equal((30, 5), (plan.OriginalSheetCount, plan.SkippedByQuotaCount));
    }
}
