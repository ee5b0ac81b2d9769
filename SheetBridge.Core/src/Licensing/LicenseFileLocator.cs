using System;
using System.IO;

namespace SheetBridge.Core.Licensing
{
    public sealed class ResolvedLicenseFile
    {
        /// <summary>
        /// Null when neither file holds a licence.
        /// </summary>
        public string? Content { get; init; }
        public string? SourcePath { get; init; }
    }

    public static class LicenseFileLocator
    {
        public const string LicenseFileName = "SheetBridge.sblic";

        public static string DefaultUserLicensePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SheetBridge", LicenseFileName);

        public static string DefaultMachineLicensePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SheetBridge", LicenseFileName);

        /// <summary>
        /// The user file first, then the machine file; a missing or blank file is passed over.
        /// </summary>
        public static ResolvedLicenseFile ResolveLicenseFile(string userPath, string machinePath)
        {
            foreach (string path in new[] { userPath, machinePath })
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                string content = File.ReadAllText(path).Trim();
                if (content.Length > 0) return new ResolvedLicenseFile { Content = content, SourcePath = path };
            }

            return new ResolvedLicenseFile();
        }
    }
}
