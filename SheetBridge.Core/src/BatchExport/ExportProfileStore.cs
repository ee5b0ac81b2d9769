/*
 * Saves and loads ExportProfile settings as indented JSON files, with enum values written and read
 * by name through one shared serializer configuration.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SheetBridge.Core.BatchExport
{
    public sealed class ExportProfile
    {
        public string Name { get; set; } = "ISO 19650 Standard";
        public string NamingTemplate { get; set; } = "{ProjectNumber}-{Discipline}-{SheetNumber}-{SheetName}_Rev{Revision}";
        public ExportFormatFlags Formats { get; set; } = ExportFormatFlags.AllFormats;
        public OutputFolderLayout Layout { get; set; }
        public string? DwgExportSetupName { get; set; }
        public bool AutoSuffixConflicts { get; set; }
        public string CombinedPdfFileName { get; set; } = "Combined-Submission-Set";
        public bool GenerateTransmittalRegister { get; set; } = true;
        public string? IsoComplianceRegex { get; set; }
    }

    public sealed class ExportProfileStore
    {
        /// <summary>
        /// Shared by Save and Load, so a profile written with enum names reads back the same way.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Creates the parent folder when the path has one, and overwrites any existing file.
        /// </summary>
        public void Save(ExportProfile profile, string filePath)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("File path is required.", nameof(filePath));

            string? dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            string payload = JsonSerializer.Serialize(profile, JsonOpts);
            File.WriteAllText(filePath, payload, Encoding.UTF8);
        }

        public ExportProfile Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Export profile not found.", filePath);
            }

            string payload = File.ReadAllText(filePath, Encoding.UTF8);
            // JSON properties missing from the file keep the defaults set in ExportProfile. A file
            // holding the JSON literal null makes Deserialize return null, which is reported as
            // InvalidOperationException; malformed JSON throws JsonException from the serializer.
            return JsonSerializer.Deserialize<ExportProfile>(payload, JsonOpts)
                ?? throw new InvalidOperationException("Export profile JSON was empty.");
        }
    }
}
