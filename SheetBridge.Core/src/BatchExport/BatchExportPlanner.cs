/*
 * Turns a list of sheets into an export plan. It caps the list at the licence quota and has the
 * naming engine resolve one file name per kept sheet. It then matches each title block to a paper
 * size and builds the PDF and DWG output paths from the options. The plan carries the naming
 * conflicts, the quota figures and the entitlement, and BatchExportRunner refuses to run a plan
 * that still holds conflicts. Folders are created later by the runner, not while planning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SheetBridge.Core.Licensing;
using SheetBridge.Core.Naming;
using SheetBridge.Core.PaperSize;

namespace SheetBridge.Core.BatchExport
{
    public sealed class SheetExportSource
    {
        public long ElementId { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string SheetName { get; init; } = string.Empty;
        public string Revision { get; init; } = string.Empty;
        public string ProjectNumber { get; init; } = string.Empty;
        public string Discipline { get; init; } = string.Empty;
        public double TitleBlockWidthFeet { get; init; }
        public double TitleBlockHeightFeet { get; init; }
        public IReadOnlyDictionary<string, string>? CustomParameters { get; init; }
        public int PlacedViewCount { get; init; } = 1;
        /// <summary>
        /// True only when both title block dimensions are above zero, so a sheet whose width or
        /// height is left at the default 0 counts as having no title block.
        /// </summary>
        public bool HasTitleBlock => TitleBlockWidthFeet > 0.0 && TitleBlockHeightFeet > 0.0;
    }

    public sealed class BatchExportOptions
    {
        public string OutputDirectory { get; init; } = string.Empty;
        public OutputFolderLayout Layout { get; init; }
        public ExportFormatFlags Formats { get; init; } = ExportFormatFlags.PdfAndDwg;
        public NamingOptions Naming { get; init; } = new NamingOptions();
        /// <summary>
        /// Passed unchanged to the paper matcher for every sheet; it is in millimetres, while the
        /// title block sizes arrive in feet.
        /// </summary>
        public double PaperToleranceMm { get; init; } = 5.0;
        public bool SkipExistingFiles { get; init; }
        public string? DwgExportSetupName { get; init; }
        /// <summary>
        /// The runner trims this name, falls back to the same default when it is blank, and adds
        /// .pdf only if the name lacks it.
        /// </summary>
        public string CombinedPdfFileName { get; init; } = "Combined-Submission-Set";
        public bool GenerateTransmittalRegister { get; init; } = true;
        public string? IsoComplianceRegex { get; init; }
    }

    public sealed class PlannedSheetExportItem
    {
        public long ElementId { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string SheetName { get; init; } = string.Empty;
        public string Discipline { get; init; } = string.Empty;
        public string Revision { get; init; } = string.Empty;
        public string BaseFileName { get; init; } = string.Empty;
        public string? PdfOutputPath { get; init; }
        public string? DwgOutputPath { get; init; }
        public PaperMatchResult PaperMatch { get; init; } = new PaperMatchResult();
        /// <summary>
        /// Holds the naming engine's warnings for the sheet, followed by the paper matcher's
        /// warning if there is one.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }

    public sealed class BatchExportPlan
    {
        public IReadOnlyList<PlannedSheetExportItem> Items { get; init; } = Array.Empty<PlannedSheetExportItem>();
        public IReadOnlyList<NamingConflict> Conflicts { get; init; } = Array.Empty<NamingConflict>();
        public LicenseEntitlement Entitlement { get; init; } = new LicenseEntitlement();
        public bool WasQuotaTruncated { get; init; }
        public int OriginalSheetCount { get; init; }
        public int SkippedByQuotaCount { get; init; }
        /// <summary>
        /// Any conflict at all counts as blocking, and BatchExportRunner.Execute throws
        /// InvalidOperationException while this is true.
        /// </summary>
        public bool HasBlockingConflicts => Conflicts.Count > 0;
    }

    public sealed class BatchExportPlanner
    {
        private readonly Iso19650NamingEngine _namingEngine;
        private readonly TitleBlockPaperMatcher _paperMatcher;

        /// <summary>
        /// Either collaborator may be null, in which case a default instance is created.
        /// </summary>
        public BatchExportPlanner(Iso19650NamingEngine? namingEngine = null, TitleBlockPaperMatcher? paperMatcher = null)
        {
            _namingEngine = namingEngine ?? new Iso19650NamingEngine();
            _paperMatcher = paperMatcher ?? new TitleBlockPaperMatcher();
        }

        public BatchExportPlan BuildPlan(
            IReadOnlyList<SheetExportSource> sheets,
            BatchExportOptions options,
            LicenseEntitlement entitlement)
        {
            if (sheets == null) throw new ArgumentNullException(nameof(sheets));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (entitlement == null) throw new ArgumentNullException(nameof(entitlement));

            // An unlimited entitlement keeps every sheet; otherwise the count is capped, so 30
            // sheets against a limit of 25 keep 25, and a limit above 30 keeps all 30.
            int permittedCount = entitlement.IsUnlimited
                ? sheets.Count
                : Math.Min(sheets.Count, entitlement.MaxBatchExportSheets);

            bool quotaTruncated = sheets.Count > permittedCount;
            // Truncation keeps the first sheets in the caller's order, so the input order decides
            // which sheets fall outside the quota.
            var permittedSheets = quotaTruncated
                ? sheets.Take(permittedCount).ToList()
                : sheets.ToList();

            // Naming sees only the permitted sheets, so names and conflicts are resolved among the
            // sheets that will actually be exported.
            var namingInputs = permittedSheets
                .Select(s => new SheetNamingInput
                {
                    ElementId = s.ElementId,
                    SheetNumber = s.SheetNumber,
                    SheetName = s.SheetName,
                    Revision = s.Revision,
                    ProjectNumber = s.ProjectNumber,
                    Discipline = s.Discipline,
                    CustomParameters = s.CustomParameters
                })
                .ToList();

            BatchNamingResult namingResult = _namingEngine.ResolveBatch(namingInputs, options.Naming);

            // A blank output directory falls back to ".", which stays relative, so the files
            // resolve against the process's current working directory.
            string baseDir = string.IsNullOrWhiteSpace(options.OutputDirectory)
                ? "."
                : options.OutputDirectory;

            // With SeparateSubFolders, PDF and DWG files go to PDF and DWG subfolders of the base
            // directory; any other layout puts both formats side by side in it. BatchExportRunner
            // repeats the PDF rule for the combined PDF, so the two must change together.
            string pdfDir = options.Layout == OutputFolderLayout.SeparateSubFolders
                ? Path.Combine(baseDir, "PDF")
                : baseDir;

            string dwgDir = options.Layout == OutputFolderLayout.SeparateSubFolders
                ? Path.Combine(baseDir, "DWG")
                : baseDir;

            var plannedItems = new List<PlannedSheetExportItem>(permittedSheets.Count);
            for (int i = 0; i < permittedSheets.Count; i++)
            {
                SheetExportSource sheet = permittedSheets[i];
                // The same index i is used for both lists, so the naming result must hold exactly
                // one resolved name per input, in input order.
                ResolvedSheetName resolved = namingResult.Items[i];

                // The match result travels with the item so the runner can record paper size and
                // orientation in each audit entry.
                PaperMatchResult paperMatch = _paperMatcher.MatchFromFeet(
                    sheet.TitleBlockWidthFeet,
                    sheet.TitleBlockHeightFeet,
                    options.PaperToleranceMm);

                // Copies the naming warnings, so appending the paper warning leaves the resolved
                // name's own list unchanged.
                var warnings = new List<string>(resolved.Warnings);
                if (!string.IsNullOrEmpty(paperMatch.WarningMessage))
                {
                    warnings.Add(paperMatch.WarningMessage!);
                }

                // A path is set only for formats whose flag is in options.Formats, and a null path
                // tells the runner to skip that format. For example, a sanitized name A-101 under
                // SeparateSubFolders gives baseDir/PDF/A-101.pdf and baseDir/DWG/A-101.dwg.
                plannedItems.Add(new PlannedSheetExportItem
                {
                    ElementId = sheet.ElementId,
                    SheetNumber = sheet.SheetNumber,
                    SheetName = sheet.SheetName,
                    Discipline = sheet.Discipline,
                    Revision = sheet.Revision,
                    BaseFileName = resolved.SanitizedFileName,
                    PdfOutputPath = options.Formats.HasFlag(ExportFormatFlags.Pdf)
                        ? Path.Combine(pdfDir, resolved.SanitizedFileName + ".pdf")
                        : null,
                    DwgOutputPath = options.Formats.HasFlag(ExportFormatFlags.Dwg)
                        ? Path.Combine(dwgDir, resolved.SanitizedFileName + ".dwg")
                        : null,
                    PaperMatch = paperMatch,
                    Warnings = warnings
                });
            }

            // SkippedByQuotaCount is the original count minus the planned items, for example 30 -
            // 25 = 5. Conflicts are passed through so the runner can block on them.
            return new BatchExportPlan
            {
                Items = plannedItems,
                Conflicts = namingResult.Conflicts,
                WasQuotaTruncated = quotaTruncated,
                OriginalSheetCount = sheets.Count,
                SkippedByQuotaCount = sheets.Count - plannedItems.Count,
                Entitlement = entitlement
            };
        }
    }
}
