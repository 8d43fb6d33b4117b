/*
 * Models one event-log record as a bindable object and builds display text from it. Setters raise
 * PropertyChanged for the property and for each computed text that reads it, and they clear the
 * cached pretty XML when Xml or Message changes. For records with Id 3076,
 * PopulateAuditFieldsFromXml must be called after Xml, ExtraXmlMerged and Message are set. It
 * gathers Data name/value pairs from both XML strings, first with an XML parser and then with a
 * regex, picks labelled fields, and falls back to scanning the message text. It maps NT device
 * paths to drive-letter paths through DevicePathResolver, whose device table is built once per
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace Dalvoza
{
    /// <summary>
    /// Change notifications cascade: each setter names the computed properties whose text depends
    /// on it, so bound views refresh SummaryLine, DetailedText and the rest without extra calls.
    /// </summary>
    public class AppControlEvent : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name when no argument is given; the
        /// other calls pass nameof of a dependent property explicitly.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        private DateTime _time;
        private int _id;
        private string _level = string.Empty;
        private string _channel = string.Empty;
        private string _message = string.Empty;
        private string? _xml;
        private string? _extraXmlMerged;
        /// <summary>
        /// Cache for FormatXml(Xml); null means not yet computed, and the Xml and Message setters
        /// reset it to null.
        /// </summary>
        private string? _xmlFormatted;

        public DateTime Time { get => _time; set { if (_time != value) { _time = value; OnPropertyChanged(); OnPropertyChanged(nameof(SummaryLine)); OnPropertyChanged(nameof(AuditSummaryLine)); }}}
        public int Id { get => _id; set { if (_id != value) { _id = value; OnPropertyChanged(); OnPropertyChanged(nameof(SummaryLine)); OnPropertyChanged(nameof(AuditSummaryLine)); }}}
        public string Level { get => _level; set { if (_level != value) { _level = value; OnPropertyChanged(); OnPropertyChanged(nameof(SummaryLine)); }}}
        public string Channel { get => _channel; set { if (_channel != value) { _channel = value; OnPropertyChanged(); OnPropertyChanged(nameof(SummaryLine)); }}}
        /// <summary>
        /// Message feeds both SummaryLine and DetailedText, so both are announced along with it.
        /// </summary>
        public string Message { get => _message; set { if (_message != value) { _message = value; _xmlFormatted = null; OnPropertyChanged(); OnPropertyChanged(nameof(SummaryLine)); OnPropertyChanged(nameof(DetailedText)); }}}

        public long? RecordId { get; set; }
        public Guid? ActivityId { get; set; }
        public int? ProcessId { get; set; }
        public int? ThreadId { get; set; }
        public string? UserSid { get; set; }
        public string? ProviderName { get; set; }
        public string? Task { get; set; }
        public string? Opcode { get; set; }
        public string? KeywordsDisplay { get; set; }

        // Raw XML for the event
        public string? Xml
        {
            get => _xml;
            // Resetting the cache makes the next read of XmlFormatted run FormatXml again; the
            // notifications make bound views perform that read.
            set { if (_xml != value) { _xml = value; _xmlFormatted = null; OnPropertyChanged(); OnPropertyChanged(nameof(XmlFormatted)); OnPropertyChanged(nameof(DetailedText)); }}
        }

        public string? ExtraXmlMerged
        {
            get => _extraXmlMerged;
            set
            {
                // Setting this does not refill the Audit* fields; PopulateAuditFieldsFromXml has
                // to be called again for them to reflect the new XML.
                if (_extraXmlMerged != value)
                {
                    _extraXmlMerged = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(CombinedXmlForCopy));
                    OnPropertyChanged(nameof(DetailedText));
                    // AuditSummaryLine switches layout depending on whether this value is blank,
                    // so it is announced here as well.
                    OnPropertyChanged(nameof(AuditSummaryLine));
                }
            }
        }

        /// <summary>Handy formatted XML; computed & cached on demand.</summary>
        public string XmlFormatted
        {
            get
            {
                // An empty-string result is cached too, because only null counts as not computed.
                if (_xmlFormatted != null) return _xmlFormatted;
                _xmlFormatted = FormatXml(Xml);
                return _xmlFormatted;
            }
        }

        public string CombinedXmlForCopy
        {
            get
            {
                // With no related XML, the copy text is the formatted XML alone, which may be
                // empty.
                if (string.IsNullOrWhiteSpace(ExtraXmlMerged)) return XmlFormatted;
                return XmlFormatted + Environment.NewLine + "---- Related Event 3089 XML ----" + Environment.NewLine + ExtraXmlMerged;
            }
        }

        /// <summary>
        /// One-line summary of the event.
        /// </summary>
        public string SummaryLine
        {
            // ProcessId shows as 0 when unknown, and Message is shortened by TrimForSummary to at
            // most 120 characters.
            get
            {
                // e.g. 2025-09-02 12:34:56  ID=3077  Level=Information  Channel=Microsoft-Windows-AppLocker/EXE  Proc=1234  Msg=...
                return $"{Time:yyyy-MM-dd HH:mm:ss}  ID={Id}  Level={Level}  Channel={Channel}  Proc={ProcessId ?? 0}  Msg={TrimForSummary(Message)}";
            }
        }
        /// <summary>Detailed multi-line text block for the event.</summary>
        public string DetailedText
        {
            get
            {
                var msg = string.IsNullOrWhiteSpace(Message) ? "(none)" : Message;
                // Reading XmlFormatted here fills its cache if it is empty.
                var xml = string.IsNullOrWhiteSpace(XmlFormatted) ? "(no xml)" : XmlFormatted;

                // The related XML is appended as stored, without pretty-printing.
                if (!string.IsNullOrWhiteSpace(ExtraXmlMerged))
                    xml += Environment.NewLine + "---- Related Event 3089 XML ----" + Environment.NewLine + ExtraXmlMerged;

                // The raw string literal strips the closing delimiter's indentation from every
                // line, and the blank line before the delimiter leaves the block ending in a
                // single line break.
                return $"""
                    --- Event -------------------------------------------------
                    Time:        {Time:yyyy-MM-dd HH:mm:ss.fff}
                    ID / Level:  {Id} / {Level}
                    Channel:     {Channel}
                    Provider:    {ProviderName ?? "(unknown)"}
                    Task/Opcode: {Task ?? "(n/a)"} / {Opcode ?? "(n/a)"}
                    Keywords:    {KeywordsDisplay ?? "(n/a)"}
                    RecordId:    {RecordId?.ToString() ?? "(n/a)"}
                    ActivityId:  {ActivityId?.ToString() ?? "(n/a)"}
                    Process/Thr: {ProcessId?.ToString() ?? "(n/a)"} / {ThreadId?.ToString() ?? "(n/a)"}
                    User SID:    {UserSid ?? "(n/a)"}

                    --- Message -----------------------------------------------
                    {msg}

                    --- XML (pretty) ------------------------------------------
                    {xml}

                    """;
            }
        }

        private static string TrimForSummary(string s)
        {
            // Whitespace-only input gives "(none)"; a 200-character message becomes its first 117
            // characters plus "...", exactly 120 in total.
            if (string.IsNullOrWhiteSpace(s)) return "(none)";
            s = s.Trim();
            return s.Length <= 120 ? s : s.Substring(0, 117) + "...";
        }

        private static string FormatXml(string? raw)
        {
            // Empty input yields an empty string rather than a parse-error message.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            try
            {
                raw = raw.Trim();
                // Load and pretty print with XmlWriter
                var doc = new XmlDocument { PreserveWhitespace = false };
                // LoadXml throws on malformed text or on more than one root element, and the catch
                // below turns that into a note followed by the trimmed raw text.
                doc.LoadXml(raw);

                var sb = new StringBuilder();
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = Environment.NewLine,
                    NewLineHandling = NewLineHandling.Replace,
                    OmitXmlDeclaration = false
                };
                // The writer is disposed before sb is read, because disposing flushes its buffered
                // output into the builder.
                using (var xw = XmlWriter.Create(sb, settings))
                {
                    doc.WriteTo(xw);
                }
                // Output longer than 20,000 characters is cut to its first 20,000, followed by a
                // newline and "...(truncated)".
                var formatted = sb.ToString();

                // Safety guard for huge XML
                return formatted.Length <= 20_000
                    ? formatted
                    : formatted.Substring(0, 20_000) + Environment.NewLine + "...(truncated)";
            }
            catch (Exception ex)
            {
                // Non-fatal: show raw + note
                return "(XML parse failed: " + ex.Message + ")" + Environment.NewLine + raw;
            }
        }

        /// <summary>
        /// Audit* values are set only by PopulateAuditFieldsFromXml and stay null until it has run
        /// on an Id 3076 record.
        /// </summary>
        public string? AuditFileName { get; private set; }
        public string? AuditProcessName { get; private set; }
        public string? AuditPolicyName { get; private set; }
        public string? AuditProductName { get; private set; }
        public string? AuditFileVersion { get; private set; }
        public string? AuditIssuerName { get; private set; }
        public string? AuditPublisherName { get; private set; }
        public string? AuditSignatureType { get; private set; }

        public string AuditSummaryLine
        {
            get
            {
                // The audit layout is used only for Id 3076 with related XML present. With only a
                // file and a process found, it reads as time, "Audit Pair", then "File: x
                // Process: y"; once populated, Signature always appears because the mapped value
                // is never blank.
                if (Id == 3076 && !string.IsNullOrWhiteSpace(ExtraXmlMerged))
                {
                    var parts = new System.Collections.Generic.List<string>();
                    Add(parts, "File", AuditFileName);
                    Add(parts, "Process", AuditProcessName);
                    Add(parts, "Policy", AuditPolicyName);
                    Add(parts, "Product", AuditProductName);
                    Add(parts, "Version", AuditFileVersion);
                    Add(parts, "Signature", AuditSignatureType);
                    Add(parts, "Publisher", AuditPublisherName);
                    Add(parts, "Issuer", AuditIssuerName);

                    return $"{Time:yyyy-MM-dd HH:mm:ss}  Audit Pair  " + string.Join("  ", parts);
                }

                return SummaryLine;
            }
        }

        private static void Add(System.Collections.Generic.List<string> list, string label, string? value)
        {
            // Blank or null values are skipped, so a missing field leaves no empty label behind.
            if (!string.IsNullOrWhiteSpace(value)) list.Add($"{label}: {value}");
        }

        public void PopulateAuditFieldsFromXml()
        {
            // Records with any other Id keep their current Audit* values untouched.
            if (Id != 3076) return;

            // Every audit field is reset, so each call reads the current XML afresh.
            AuditFileName = AuditProcessName = AuditPolicyName = AuditProductName = AuditFileVersion = null;
            AuditPublisherName = AuditIssuerName = AuditSignatureType = null;

            var xml = Xml;
            var extra = ExtraXmlMerged;
            // With no XML at all, the fields stay null, no notifications are raised, and the
            // message fallback and signature mapping are skipped.
            if (string.IsNullOrWhiteSpace(xml) && string.IsNullOrWhiteSpace(extra))
                return;

            // Keys are normalized names, so "File Name" and "FileName" share the key "filename"
            // and are treated as the same field.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            void AddPair(string name, string value)
            {
                var normalized = NormalizeXmlName(name);
                // First value wins: a later pair whose name normalizes the same way is ignored, so
                // the call order below sets the priority.
                if (!dict.ContainsKey(normalized))
                    dict[normalized] = value.Trim();
            }

            // The structured parse of the event XML runs first, then the related XML, then both
            // regex passes, which only add names the parser did not produce, for example when
            // LoadXml failed.
            ParseDataNodesStructured(xml, AddPair);
            ParseDataNodesStructured(extra, AddPair);
            ParseDataNodesWithRegex(xml, AddPair);
            ParseDataNodesWithRegex(extra, AddPair);

            // Returns the value of the first listed name that is present and non-blank, shortened
            // by TrimValue; argument order is preference order.
            string? GetFirst(params string[] names)
            {
                foreach (var name in names)
                {
                    var normalized = NormalizeXmlName(name);
                    if (dict.TryGetValue(normalized, out var value) && !string.IsNullOrWhiteSpace(value))
                        return TrimValue(value);
                }

                return null;
            }

            AuditFileName = GetFirst("File Name", "FileName", "TargetName", "FilePath", "OriginalFileName", "InternalName");

            // Paths starting with \Device\ are rewritten to drive-letter form, and the original
            // string is kept when no drive matches.
            if (!string.IsNullOrWhiteSpace(AuditFileName) &&
                AuditFileName.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            {
                AuditFileName = DevicePathResolver.ToDosPath(AuditFileName) ?? AuditFileName;
            }
            AuditProcessName = GetFirst("Process Name", "ProcessName");
            AuditPolicyName = GetFirst("PolicyName", "PolicyID", "PolicyGUID");
            AuditProductName = GetFirst("ProductName", "FileDescription", "Product");
            AuditFileVersion = GetFirst("FileVersion", "Version");
            AuditPublisherName = GetFirst("PublisherName", "OPUSInfo");
            AuditIssuerName = GetFirst("IssuerName");
            AuditSignatureType = GetFirst("SignatureType");

            // When the XML lacks a field, the message text is scanned for "Label: value" lines;
            // publisher, issuer and signature have no such fallback, and a file name found this
            // way is not passed through DevicePathResolver.
            if (AuditFileName == null) AuditFileName = ExtractLabeled(Message, "File Name", "FileName");
            if (AuditProcessName == null) AuditProcessName = ExtractLabeled(Message, "Process Name", "ProcessName");
            if (AuditPolicyName == null) AuditPolicyName = ExtractLabeled(Message, "PolicyName", "PolicyID", "PolicyGUID");
            if (AuditProductName == null) AuditProductName = ExtractLabeled(Message, "ProductName", "FileDescription");
            if (AuditFileVersion == null) AuditFileVersion = ExtractLabeled(Message, "FileVersion", "Version");

            // After mapping, AuditSignatureType is never null: a missing value becomes "(unknown)"
            // and unlisted codes pass through unchanged.
            AuditSignatureType = MapSignatureType(AuditSignatureType);

            // The Audit* setters are private and raise no notification, so each property is
            // announced here together with the texts built from them.
            OnPropertyChanged(nameof(AuditFileName));
            OnPropertyChanged(nameof(AuditProcessName));
            OnPropertyChanged(nameof(AuditPolicyName));
            OnPropertyChanged(nameof(AuditProductName));
            OnPropertyChanged(nameof(AuditFileVersion));
            OnPropertyChanged(nameof(AuditPublisherName));
            OnPropertyChanged(nameof(AuditIssuerName));
            OnPropertyChanged(nameof(AuditSignatureType));
            OnPropertyChanged(nameof(AuditSummaryLine));
            OnPropertyChanged(nameof(DetailedText));
        }

        internal static void ParseDataNodesStructured(string? xml, Action<string, string> onPair)
        {
            if (string.IsNullOrWhiteSpace(xml)) return;

            // Any parse or XPath failure is swallowed; the regex pass run afterwards by
            // PopulateAuditFieldsFromXml can still recover the pairs.
            try
            {
                var doc = new System.Xml.XmlDocument
                {
                    PreserveWhitespace = false
                };

                doc.LoadXml(xml);

                // An XPath step without a prefix matches only elements in no namespace, so when
                // the root declares a default namespace, a prefix is bound to it for the query.
                var defaultNs = doc.DocumentElement?.NamespaceURI;

                System.Xml.XmlNamespaceManager? nsmgr = null;
                string path;

                if (!string.IsNullOrWhiteSpace(defaultNs))
                {
                    nsmgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("e", defaultNs);
                    // Selects Data elements that carry a Name attribute, at any depth in the
                    // document.
                    path = "//e:Data[@Name]";
                }
                else
                {
                    path = "//Data[@Name]";
                }

                var nodes = nsmgr != null
                    ? doc.SelectNodes(path, nsmgr)
                    : doc.SelectNodes(path);

                if (nodes == null) return;

                foreach (System.Xml.XmlNode node in nodes)
                {
                    var name = node.Attributes?["Name"]?.Value;
                    // InnerText includes the text of any child elements and is passed on
                    // untrimmed; AddPair trims it.
                    var value = node.InnerText;

                    if (!string.IsNullOrWhiteSpace(name) &&
                        !string.IsNullOrWhiteSpace(value))
                    {
                        onPair(name, value);
                    }
                }
            }
            catch
            {
                // fallback handles it
            }
        }

        internal static void ParseDataNodesWithRegex(string? xml, Action<string, string> onPair)
        {
            if (string.IsNullOrWhiteSpace(xml)) return;

            // Matches only Data tags whose sole attribute is a double-quoted Name. The lazy .*?
            // stops at the nearest closing tag, Singleline lets a value span lines, and entities
            // such as &amp; are left as written.
            var regex = new System.Text.RegularExpressions.Regex(
                @"<Data\s+Name=""([^""]+)""\s*>(.*?)</Data>",
                System.Text.RegularExpressions.RegexOptions.Singleline |
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );

            foreach (System.Text.RegularExpressions.Match m in regex.Matches(xml))
            {
                var name = m.Groups[1].Value;
                var value = m.Groups[2].Value.Trim();

                if (!string.IsNullOrWhiteSpace(name) &&
                    !string.IsNullOrWhiteSpace(value))
                {
                    onPair(name, value);
                }
            }
        }

        internal static string NormalizeXmlName(string raw)
        {
            // Drops every character that is not a letter or digit and lowercases the rest, so
            // "File Name" and "file_name" both become "filename".
            return new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        internal static string? ExtractLabeled(string? msg, params string[] keys)
        {
            if (string.IsNullOrWhiteSpace(msg)) return null;
            foreach (var key in keys)
            {
                // The search is case-insensitive and finds the first occurrence anywhere in the
                // text, including inside a longer label: key "Version" also matches
                // "FileVersion:".
                var idx = msg.IndexOf(key + ":", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // Skips past the key, its colon and any leading spaces or tabs: "File Name:
                    // C:\a.exe\r\n..." yields "C:\a.exe" once the line end is cut.
                    var tail = msg.Substring(idx + key.Length + 1).TrimStart(' ', '\t');
                    // grab until end-of-line
                    var stop = tail.IndexOfAny(new[] { '\r', '\n' });
                    // When the line break is the first character, stop is 0 and the value is
                    // empty.
                    var part = stop >= 0 ? tail.Substring(0, stop).Trim() : tail;
                    // If the first occurrence has an empty value, the next key is tried; later
                    // occurrences of the same key are not searched.
                    if (!string.IsNullOrWhiteSpace(part)) return TrimValue(part);
                }
            }
            return null;
        }

        internal static string? TrimValue(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim();
            // A 200-character value becomes its first 157 characters plus "...", 160 in total.
            return v.Length <= 160 ? v : v.Substring(0, 157) + "...";
        }

        internal static string MapSignatureType(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "(unknown)";

            // Codes are matched as exact strings, so " 1" or "01" pass through unmapped.
            return raw switch
            {
                "0" => "Unsigned",
                "1" => "Authenticode",
                "2" => "Catalog",
                "3" => "FilePublisher",
                "4" => "KernelModeCodeSigning",
                "8" => "WHQL",
                _ => raw
            };
        }

    }

    /// <summary>
    /// Builds its device table once, from the logical drives present at first use; drives that
    /// appear later are not added.
    /// </summary>
    internal static class DevicePathResolver
    {
        /// <summary>
        /// Keys are device targets without a trailing backslash, values are drive roots such as
        /// "C:\", and lookups ignore case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _deviceToDrive =
            new(StringComparer.OrdinalIgnoreCase);

        private static bool _initialized;

        public static string? ToDosPath(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return input;

            if (!input.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
                return input;

            EnsureInit();

            // Find matching device prefix
            foreach (var kv in _deviceToDrive)
            {
                var device = kv.Key;

                // The second condition requires a whole path component to match, so a key
                // \Device\HarddiskVolume1 does not match \Device\HarddiskVolume10\x.
                if (input.StartsWith(device, StringComparison.OrdinalIgnoreCase) &&
                    (input.Length == device.Length || input[device.Length] == '\\'))
                {
                    // For example, \Device\HarddiskVolume3\Windows\a.exe with an entry mapping
                    // \Device\HarddiskVolume3 to C:\ gives C:\Windows\a.exe.
                    var suffix = input.Substring(device.Length);

                    if (suffix.StartsWith("\\"))
                        suffix = suffix.Substring(1);

                    return kv.Value + suffix.Replace('\\', '\\');
                }
            }

            // Device paths with no matching entry are returned as given.
            return input;
        }

        private static void EnsureInit()
        {
            // The unlocked check skips the lock once setup is done; the check inside the lock
            // stops a second waiting thread from rebuilding the table.
            if (_initialized) return;

            lock (_deviceToDrive)
            {
                if (_initialized) return;

                var drives = Environment.GetLogicalDrives();

                foreach (var drive in drives)
                {
                    // GetLogicalDrives yields roots like "C:\", while QueryDosDevice expects "C:"
                    // without the backslash.
                    var letter = drive.TrimEnd('\\');
                    var device = QueryDosDevice(letter);

                    if (!string.IsNullOrWhiteSpace(device))
                    {
                        // TryAdd keeps the first drive letter when two letters resolve to the same
                        // device.
                        _deviceToDrive.TryAdd(device.TrimEnd('\\'), letter + "\\");
                    }
                }

                _initialized = true;
            }
        }

        private static string? QueryDosDevice(string drive)
        {
            // A 1024-character buffer; if the target text is longer, the call fails and returns 0,
            // which is treated as no mapping.
            var sb = new StringBuilder(1024);
            var result = NativeMethods.QueryDosDevice(drive, sb, sb.Capacity);

            // On success the buffer holds null-separated target strings, and only the first
            // non-empty one is used.
            if (result == 0)
                return null;

            // returns something like \Device\HarddiskVolume3
            return sb.ToString().Split('\0', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }

        private static class NativeMethods
        {
            /// <summary>
            /// CharSet.Auto binds to the wide-character QueryDosDeviceW on Windows, and
            /// SetLastError keeps the error code readable through Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
        }
    }
}
