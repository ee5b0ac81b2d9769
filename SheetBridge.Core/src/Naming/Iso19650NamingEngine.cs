/*
 * Builds one file name per sheet from a template of {Token} placeholders, then handles names that
 * collide. ResolveBatch expands each input with ExpandTemplate, which fills standard tokens from
 * the input and other tokens from custom parameters, and then passes the text to Sanitize, which
 * replaces characters that are invalid in file names. Warnings are collected per sheet. Names that
 * collide ignoring case are either renamed with numeric suffixes or reported as conflicts,
 * depending on AutoSuffixConflicts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SheetBridge.Core.Naming
{
    public sealed class SheetNamingInput
    {
        public long ElementId { get; init; }
        public string SheetNumber { get; init; } = string.Empty;
        public string SheetName { get; init; } = string.Empty;
        public string Revision { get; init; } = string.Empty;
        public string ProjectNumber { get; init; } = string.Empty;
        public string Discipline { get; init; } = string.Empty;
        /// <summary>
        /// Consulted, ignoring case, for any token other than the five standard ones; when null,
        /// such tokens are unknown.
        /// </summary>
        public IReadOnlyDictionary<string, string>? CustomParameters { get; init; }
    }

    /// <summary>
    /// The default template matches ExportProfile's, so a fresh profile and fresh options name
    /// sheets alike.
    /// </summary>
    public sealed class NamingOptions
    {
        public string NamingTemplate { get; init; } = "{ProjectNumber}-{Discipline}-{SheetNumber}-{SheetName}_Rev{Revision}";
        /// <summary>
        /// When true, clashing names are renamed and Conflicts stays empty. When false, names are
        /// kept and each clash is listed.
        /// </summary>
        public bool AutoSuffixConflicts { get; init; }
    }

    public sealed class ResolvedSheetName
    {
        public string SanitizedFileName { get; init; } = string.Empty;
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Two or more sheets whose file names are equal ignoring case.
    /// </summary>
    public sealed class NamingConflict
    {
        public string FileName { get; init; } = string.Empty;
        public IReadOnlyList<string> SheetNumbers { get; init; } = Array.Empty<string>();
    }

    public sealed class BatchNamingResult
    {
        /// <summary>
        /// One entry per input, in input order.
        /// </summary>
        public IReadOnlyList<ResolvedSheetName> Items { get; init; } = Array.Empty<ResolvedSheetName>();
        public IReadOnlyList<NamingConflict> Conflicts { get; init; } = Array.Empty<NamingConflict>();
    }

    public sealed class Iso19650NamingEngine
    {
        /// <summary>
        /// Captures the text between braces, which cannot itself contain braces. In '{{x}}' only
        /// the inner '{x}' matches, and '{}' is left as it is.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(@"\{(?<name>[^{}]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Characters Windows rejects in file names, so a name is valid on any machine.
        /// </summary>
        private static readonly char[] InvalidFileNameChars =
            "\\/:*?\"<>|".ToCharArray().Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        public BatchNamingResult ResolveBatch(IReadOnlyList<SheetNamingInput> inputs, NamingOptions options)
        {
            if (inputs == null) throw new ArgumentNullException(nameof(inputs));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Names and warnings are parallel lists indexed like inputs, which keeps Items in
            // input order.
            var names = new List<string>(inputs.Count);
            var warnings = new List<List<string>>(inputs.Count);
            foreach (SheetNamingInput input in inputs)
            {
                var sheetWarnings = new List<string>();
                names.Add(Sanitize(ExpandTemplate(options.NamingTemplate, input, sheetWarnings)));
                warnings.Add(sheetWarnings);
            }

            var conflicts = new List<NamingConflict>();
            if (options.AutoSuffixConflicts)
            {
                // The first sheet keeps its name and later ones are numbered _2, _3 and so on.
                var taken = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
                // Taken starts with every original name, so a suffix never lands on a name that a
                // later sheet already has. Seen marks the names assigned so far. For example, A,
                // A, A_2 resolves to A, A_3, A_2 because A_2 is taken.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < names.Count; i++)
                {
                    if (seen.Add(names[i])) continue;

                    int suffix = 2;
                    string candidate;
                    // The suffix goes after the whole name, so 'X_RevB' becomes 'X_RevB_2'.
                    do { candidate = $"{names[i]}_{suffix++}"; } while (taken.Contains(candidate));
                    warnings[i].Add($"File name '{names[i]}' is already used; renamed to '{candidate}'.");
                    names[i] = candidate;
                    taken.Add(candidate);
                    seen.Add(candidate);
                }
            }
            else
            {
                // Input indexes are grouped by name ignoring case. The key is the first spelling
                // seen, and sheet numbers are listed in input order.
                conflicts.AddRange(Enumerable.Range(0, names.Count)
                    .GroupBy(i => names[i], StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .Select(g => new NamingConflict
                    {
                        FileName = g.Key,
                        SheetNumbers = g.Select(i => inputs[i].SheetNumber).ToList()
                    }));
            }

            return new BatchNamingResult
            {
                Items = names.Select((n, i) => new ResolvedSheetName { SanitizedFileName = n, Warnings = warnings[i] }).ToList(),
                Conflicts = conflicts
            };
        }

        /// <summary>
        /// Standard tokens come from the input and any other token from CustomParameters, ignoring
        /// case. An unknown token becomes empty text; it and an empty value each add a warning.
        /// </summary>
        private static string ExpandTemplate(string template, SheetNamingInput input, List<string> warnings)
        {
            return TokenRegex.Replace(template ?? string.Empty, match =>
            {
                // Spaces inside the braces are ignored, so '{ Revision }' works, and token names
                // match ignoring case.
                string token = match.Groups["name"].Value.Trim();
                string? value = token.ToLowerInvariant() switch
                {
                    "projectnumber" => input.ProjectNumber,
                    "discipline" => input.Discipline,
                    "sheetnumber" => input.SheetNumber,
                    "sheetname" => input.SheetName,
                    "revision" => input.Revision,
                    _ => LookupCustom(input.CustomParameters, token)
                };

                // Null means the token was not found. A custom parameter found with a null value
                // comes back as empty text instead.
                if (value == null)
                {
                    warnings.Add($"Sheet {input.SheetNumber}: unknown naming token '{{{token}}}'.");
                    return string.Empty;
                }

                if (string.IsNullOrWhiteSpace(value))
                {
                    warnings.Add($"Sheet {input.SheetNumber}: naming token '{{{token}}}' is empty.");
                }

                // Values are trimmed here, and Sanitize later runs on the whole expanded name.
                return value.Trim();
            });
        }

        private static string? LookupCustom(IReadOnlyDictionary<string, string>? parameters, string token)
        {
            if (parameters == null) return null;
            foreach (var pair in parameters)
            {
                // Scanning every pair lets keys match ignoring case, whatever comparer the
                // dictionary uses.
                if (string.Equals(pair.Key, token, StringComparison.OrdinalIgnoreCase)) return pair.Value ?? string.Empty;
            }

            return null;
        }

        private static string Sanitize(string name)
        {
            var builder = new StringBuilder(name.Length);
            foreach (char ch in name)
            {
                // Each invalid character becomes '_', so 'A/B:C' becomes 'A_B_C'.
                builder.Append(InvalidFileNameChars.Contains(ch) ? '_' : ch);
            }

            return builder.ToString().Trim();
        }
    }
}
