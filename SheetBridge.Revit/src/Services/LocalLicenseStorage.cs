using System;
using System.IO;
using SheetBridge.Core.Licensing;

namespace SheetBridge.Revit.Services;

/// <summary>Per-user license first, then the machine-wide license.</summary>
public sealed class LocalLicenseStorage
{
    /// <summary>
    /// The user path is probed before the machine path.
    /// </summary>
    private readonly string _licenseFilePath;
    private readonly string _machineLicenseFilePath;

    public LocalLicenseStorage(string? customUserPath = null, string? customMachinePath = null)
    {
        // Blank or whitespace custom paths fall back to the default locations.
        _licenseFilePath = string.IsNullOrWhiteSpace(customUserPath)
            ? LicenseFileLocator.DefaultUserLicensePath
            : customUserPath;
        _machineLicenseFilePath = string.IsNullOrWhiteSpace(customMachinePath)
            ? LicenseFileLocator.DefaultMachineLicensePath
            : customMachinePath;
    }

    /// <summary>Path for saving / clearing the per-user license (first path in the probe chain).</summary>
    public string LicenseFilePath => _licenseFilePath;

    public string MachineLicenseFilePath => _machineLicenseFilePath;

    /// <summary>Resolved license file from the user path and the machine path.</summary>
    public ResolvedLicenseFile ResolveActiveLicense() =>
        LicenseFileLocator.ResolveLicenseFile(_licenseFilePath, _machineLicenseFilePath);

    /// <summary>
    /// The content may come from the machine file when no per-user license resolves.
    /// </summary>
    public string? ReadSavedLicense()
    {
        return ResolveActiveLicense().Content;
    }

    /// <summary>
    /// Accepts legacy single-line token or full .sblic JSON (stored trimmed).
    /// </summary>
    public void SaveLicense(string rawTokenOrSblicJson)
    {
        var dir = Path.GetDirectoryName(_licenseFilePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Writes and overwrites only the per-user file; the machine-wide file is never written
        // here.
        File.WriteAllText(_licenseFilePath, rawTokenOrSblicJson.Trim());
    }

    public void ClearLicense()
    {
        // Only the per-user file is removed, so a machine license can still resolve afterwards.
        if (File.Exists(_licenseFilePath))
            File.Delete(_licenseFilePath);
    }
}
