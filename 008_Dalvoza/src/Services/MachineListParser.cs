using System.IO;

namespace Dalvoza.Services;

/// <summary>
/// Extracts machine names from freeform text pasted into the Machines pane or loaded from a file.
/// Accepts one name per line, comma/semicolon/tab separated lines, with an optional header row,
/// quotes and comments.
/// </summary>
public static partial class MachineListParser {
    // Characters that separate entries in a flat (non-tabular) list.
    private static readonly char[] Separators = { '\r', '\n', ',', ';', '\t', ' ' };

    // Column names recognized as a header row (compared case-insensitively).
    private static readonly string[] HeaderWords = {
        "ComputerName", "MachineName", "Machine", "Computer", "Host",
        "HostName", "Name", "DNSName", "Device", "DeviceName"
    };

    /// <summary>
    /// Splits freeform text (pasted lines, a CSV export, or a comma/whitespace-separated list) into
    /// machine-name candidates, preserving first-seen order and dropping duplicates (case-insensitively).
    /// </summary>
    public static IReadOnlyList<string> Parse(string content) {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(content)) {
            return results;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on both CR and LF and dropping empties makes Windows, Unix and old Mac line
        // endings behave the same.
        string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // The input is treated as tabular when it has more than one data line and its first data line
        // contains a comma, semicolon or tab; a single line is read as a flat list.
        string? firstDataLine = lines.Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !IsComment(l));
        bool looksTabular = firstDataLine is not null && firstDataLine.IndexOfAny(new[] { ',', ';', '\t' }) >= 0
            && lines.Select(l => l.Trim()).Count(l => l.Length > 0 && !IsComment(l)) > 1;

        int nameColumn = 0;
        bool columnMapped = false;
        if (looksTabular && firstDataLine is not null) {
            string[] header = SplitColumns(firstDataLine);
            for (int i = 0; i < header.Length; i++) {
                if (IsHeaderWord(Clean(header[i]))) {
                    nameColumn = i;
                    columnMapped = true;
                    break;
                }
            }
            // An unmapped header is only safely detectable when EVERY column of the first row is a
            // known header word - otherwise the first data row of a comma/semicolon/tab value list
            // would get consumed as a header.
            if (!columnMapped && header.All(f => IsHeaderWord(Clean(f)))) {
                // nameColumn stays 0 here, so the first column is read as the name, e.g.
                // "Site,Owner" headers over "pc01,ops" rows yield pc01.
                columnMapped = true; // treat the whole row as a header
            }
        }

        // Only the first non-blank, non-comment line can be a header.
        bool anyNonBlankSeen = false;

        foreach (string rawLine in lines) {
            string line = rawLine.Trim();
            if (line.Length == 0 || IsComment(line)) {
                continue;
            }

            // Only the first non-blank, non-comment line can be skipped as a header or have its
            // header words dropped; a later line that reads "Name" is kept as a machine name.
            bool couldBeHeader = !anyNonBlankSeen; // a single header row is detected and skipped at most
            anyNonBlankSeen = true;
            if (looksTabular) {
                if (columnMapped && couldBeHeader) {
                    continue; // skip a header row
                }

                string[] fields = SplitColumns(line);
                // Rows with fewer columns than the header contribute nothing, so a short row never
                // throws and never shifts to another column.
                if (nameColumn < fields.Length) {
                    // An unmapped first row reaches here only when some column is not a header
                    // word, so a stray header word in the name column is dropped but real values
                    // in that row are kept.
                    AddCandidate(fields[nameColumn], acceptHeaderWords: couldBeHeader && !columnMapped, seen, results);
                }
                continue;
            }

            // The space separator means "pc01 pc02" yields two names, but spaces inside a tabular
            // field are kept.
            foreach (string token in line.Split(Separators, StringSplitOptions.RemoveEmptyEntries)) {
                AddCandidate(token, acceptHeaderWords: couldBeHeader, seen, results);
            }
        }

        return results;
    }

    /// <summary>
    /// Reads a file and parses its content as a machine list.
    /// </summary>
    public static IReadOnlyList<string> ParseFile(string path) {
        return Parse(File.ReadAllText(path));
    }

    private static void AddCandidate(string token, bool acceptHeaderWords, HashSet<string> seen, List<string> results) {
        string cleaned = Clean(token);
        if (cleaned.Length == 0) {
            return;
        }

        if (acceptHeaderWords && IsHeaderWord(cleaned)) {
            return;
        }

        if (!IsPlausibleHostName(cleaned)) {
            return;
        }

        // The first spelling seen is kept, so "PC01" then "pc01" yields only PC01.
        if (seen.Add(cleaned)) {
            results.Add(cleaned);
        }
    }

    private static string[] SplitColumns(string line) {
        return line.Split(new[] { ',', ';', '\t' }, StringSplitOptions.None);
    }

    private static bool IsComment(string line) {
        return line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("//", StringComparison.Ordinal);
    }

    // Strips surrounding whitespace and quotes, and a leading UNC-style backslash prefix.
    private static string Clean(string token) {
        // Quotes are trimmed before backslashes so "\\pc01" in quotes becomes pc01; the final Trim
        // removes spaces that were inside the quotes.
        return token.Trim().Trim('"', '\'').TrimStart('\\').Trim();
    }

    // A DNS or NetBIOS name (letters, digits, '-', '_', '.') or an IP address literal; rejects
    // stray words such as "n/a" or "(none)" that appear in exported lists.
    private static bool IsPlausibleHostName(string value) {
        if (System.Net.IPAddress.TryParse(value, out _)) {
            return true;
        }
        if (value.Length > 253 || value.StartsWith('-') || value.StartsWith('.') || value.EndsWith('-')) {
            return false;
        }
        return value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
            && value.Split('.').All(label => label.Length is > 0 and <= 63);
    }

    private static bool IsHeaderWord(string value) {
        return Array.Exists(HeaderWords, word => value.Equals(word, StringComparison.OrdinalIgnoreCase));
    }
}
