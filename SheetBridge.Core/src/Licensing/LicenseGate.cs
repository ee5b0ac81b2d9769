/*
 * Decides what a user may use: a verified, unexpired licence gives the unlimited Licensed tier,
 * and otherwise a trial or the free tier applies. Evaluate calls TryVerify, which accepts two
 * encodings, checks an Ed25519 signature over the decoded payload with a built-in public key
 * through BouncyCastle, and then reads the licensee and expiry. If that fails, the refusal reason
 * is kept and passed to TrialOrFree. TrialOrFree judges the trial against a start time that
 * ReadOrRecordTrialStart reads from a file beside the user licence, or writes there the first
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SheetBridge.Core.Licensing
{
    /// <summary>
    /// Checks an offline licence: .sblic JSON {"payload": base64, "signature": base64} or the
    /// legacy one-line token "payload.signature". The payload is JSON naming the licensee and the
    /// expiry date, signed with Ed25519. Without an accepted licence the 14-day trial runs from
    /// the first evaluation on this machine, and after it the free tier.
    /// </summary>
    public sealed class LicenseGate
    {
        public const int TrialDays = 14;

        /// <summary>
        /// Base64 verification key for licence signatures.
        /// </summary>
        private const string PublicKeyBase64 = "HKshaWZQoB71HOyTg8ks0z6bWzO6lhg31hYXOp/GwCs=";

        /// <summary>
        /// The trial start is recorded beside the per-user licence.
        /// </summary>
        private static string TrialRecordPath => Path.Combine(
            Path.GetDirectoryName(LicenseFileLocator.DefaultUserLicensePath)!, "trial-start.txt");

        public LicenseEntitlement Evaluate(string? raw)
        {
            string? refusal = null;
            // Blank input skips verification and leaves refusal null, so a missing licence carries
            // no refusal reason.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                if (TryVerify(raw.Trim(), out string licensee, out DateTime expires, out refusal))
                {
                    return new LicenseEntitlement
                    {
                        Mode = LicenseTierMode.Licensed,
                        IsUnlimited = true,
                        Licensee = licensee,
                        ExpiresUtc = expires
                    };
                }
            }

            return TrialOrFree(ReadOrRecordTrialStart(), DateTime.UtcNow, refusal);
        }

        internal static LicenseEntitlement TrialOrFree(DateTime trialStartUtc, DateTime nowUtc, string? refusalReason)
        {
            // For example, a start 3.5 days ago leaves ceil(14 − 3.5) = 11 days, 13.2 days leaves
            // 1, and at exactly 14 days the trial is over.
            TimeSpan elapsed = nowUtc - trialStartUtc;
            // A start in the future is not trusted, so moving the record forward ends the trial.
            if (elapsed >= TimeSpan.Zero && elapsed < TimeSpan.FromDays(TrialDays))
            {
                // The trial is as unlimited as a licence; only Mode and the days remaining differ.
                return new LicenseEntitlement
                {
                    Mode = LicenseTierMode.Trial,
                    IsUnlimited = true,
                    TrialDaysRemaining = (int)Math.Ceiling(TrialDays - elapsed.TotalDays),
                    RefusalReason = refusalReason
                };
            }

            // Everything except the refusal reason keeps LicenseEntitlement's defaults.
            return new LicenseEntitlement { RefusalReason = refusalReason };
        }

        /// <summary>
        /// The first evaluation records its time. A record that cannot be read as a date counts as
        /// a trial that has ended.
        /// </summary>
        private static DateTime ReadOrRecordTrialStart()
        {
            string path = TrialRecordPath;
            if (File.Exists(path))
            {
                // The text is read as UTC whether or not it carries a zone, which matches the
                // round-trip 'O' format written below.
                return DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime recorded)
                    ? recorded
                    : DateTime.MinValue;
            }

            // The file is written only when it is absent, so later calls keep the first start
            // time.
            DateTime now = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, now.ToString("O", CultureInfo.InvariantCulture));
            return now;
        }

        private static bool TryVerify(string raw, out string licensee, out DateTime expiresUtc, out string? reason)
        {
            licensee = string.Empty;
            expiresUtc = default;
            try
            {
                string payloadText;
                string signatureText;
                // A leading brace selects the JSON form; anything else is treated as the token.
                // Base64 never contains a dot, so a valid token has exactly one dot.
                if (raw.StartsWith("{", StringComparison.Ordinal))
                {
                    using JsonDocument file = JsonDocument.Parse(raw);
                    payloadText = GetString(file.RootElement, "payload");
                    signatureText = GetString(file.RootElement, "signature");
                }
                else
                {
                    string[] parts = raw.Split('.');
                    if (parts.Length != 2)
                    {
                        reason = "The licence is neither .sblic JSON nor a 'payload.signature' token.";
                        return false;
                    }

                    payloadText = parts[0];
                    signatureText = parts[1];
                }

                byte[] payload = Convert.FromBase64String(payloadText);
                byte[] signature = Convert.FromBase64String(signatureText);

                // Init(false, …) sets the signer to verify. The signature covers the raw payload
                // bytes before they are read as JSON.
                var verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(PublicKeyBase64), 0));
                verifier.BlockUpdate(payload, 0, payload.Length);
                if (!verifier.VerifySignature(signature))
                {
                    reason = "The licence signature does not verify; it was not issued for SheetBridge or was altered.";
                    return false;
                }

                using JsonDocument body = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
                // The payload JSON is parsed only after the signature holds.
                licensee = GetString(body.RootElement, "licensee");
                expiresUtc = DateTime.Parse(GetString(body.RootElement, "expires"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                // Dates are compared by day, so a licence still works through the whole UTC day it
                // expires.
                if (DateTime.UtcNow.Date > expiresUtc.Date)
                {
                    reason = $"The licence for {licensee} expired on {expiresUtc:yyyy-MM-dd}.";
                    return false;
                }

                reason = null;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                reason = "The licence could not be read: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Property names are matched ignoring case.
        /// </summary>
        private static string GetString(JsonElement element, string name)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                // NameEquals is exact, and the second test also lets 'Payload' or 'PAYLOAD' match.
                // The first match in document order wins.
                if (property.NameEquals(name) || string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    return property.Value.GetString() ?? string.Empty;
            }

            // TryVerify catches this KeyNotFoundException, and the InvalidOperationException that
            // GetString throws for a non-string value, so both become refusals.
            throw new KeyNotFoundException($"The licence has no '{name}'.");
        }
    }
}
