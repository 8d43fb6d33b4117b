/*
 * Reads an AppLocker policy as XML, either fetched from this device through PowerShell or handed
 * in by the caller, and describes how each rule condition maps to App Control. Parse walks each
 * RuleCollection and passes each file rule to Convert, which yields one row per path condition,
 * file hash or publisher condition and grades it Ready, Review, NeedsSigner or NotConverted; Parse
 * then regrades managed installer rows as StaysInAppLocker. BuildPolicy takes only the Ready rows
 * that carry XML and hands them to the template service, and BuildReport prints the rows as text.
 * The only state shared between rules is the growing Rules list, whose count seeds the numbering
 * of rule IDs.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Dalvoza.Services;

/// <summary>
/// Reads an AppLocker policy and turns it into App Control terms.
///
/// AppLocker rules can be scoped to a user or group and can carry
/// exceptions; App Control rules cannot. So this cannot be a rule for rule
/// copy. It shows what is in the policy, marks which rules need review,
/// and builds an App Control policy from the rules that convert.
///
/// The XML is the one produced by Get-AppLockerPolicy: a
/// FilePublisherRule carries FilePublisherCondition elements with
/// PublisherName, ProductName and BinaryName, a FilePathRule carries
/// FilePathCondition elements, and a FileHashRule carries
/// FileHashCondition elements holding FileHash entries with Type, Data and
/// SourceFileName. Conditions and exceptions are wrapped in Conditions and
/// Exceptions elements, so the reader enumerates the children of those
/// wrappers rather than of the rule itself.
/// </summary>
public static partial class AppLockerMigrationService
{
    // The sid AppLocker writes when a rule applies to Everyone rather than
    // a named account.
    private const string EveryoneSid = "S-1-1-0";

    /// <summary>
    /// Runs <c>Get-AppLockerPolicy -Effective -Xml</c> on this device and
    /// returns the XML.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// PowerShell could not be started, or AppLocker reported an error.
    /// </exception>
    public static async Task<string> FetchLocalXmlAsync()
    {
        // PowerShell runs without a profile or prompts and with both streams captured, so the
        // policy XML arrives on standard output and no console window opens.
        var start = new ProcessStartInfo(
            "powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "
            + "\"Get-AppLockerPolicy -Effective -Xml\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process p = Process.Start(start)
            ?? throw new InvalidOperationException(
                "Could not start PowerShell.");
        // Both streams are read before waiting for exit, because a process blocks once a
        // redirected pipe fills, so waiting first could hang on a large policy.
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        Task<string> error = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync().ConfigureAwait(false);
        string xml = (await output.ConfigureAwait(false)).Trim();
        // A nonzero exit code alone is not treated as failure: if any XML came back it is
        // returned. Only a failing exit with empty output throws, using the stderr text when it
        // has some; a clean exit with empty output returns an empty string, which Parse reports as
        // no policy.
        if (p.ExitCode != 0 && xml.Length == 0)
        {
            string stderr = (await error.ConfigureAwait(false)).Trim();
            throw new InvalidOperationException(
                stderr.Length > 0 ? stderr : "Get-AppLockerPolicy failed.");
        }
        return xml;
    }

    /// <summary>
    /// Bad input is reported instead of thrown: blank text, unparsable XML or a root other than
    /// AppLockerPolicy each return an import holding only an Error message, so callers check Error
    /// before reading Rules or Collections.
    /// </summary>
    public static AppLockerImport Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return new AppLockerImport { Error = "No AppLocker policy found." };
        }
        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch (Exception ex)
        {
            return new AppLockerImport { Error = $"That is not valid XML: {ex.Message}" };
        }
        // Only the local name is compared, so a root element in an XML namespace still passes.
        if (doc.Root == null || doc.Root.Name.LocalName != "AppLockerPolicy")
        {
            return new AppLockerImport
            {
                Error = "That file is not an AppLocker policy (no AppLockerPolicy element)."
            };
        }

        var import = new AppLockerImport();
        foreach (XElement collection in doc.Root.Elements()
            .Where(e => e.Name.LocalName == "RuleCollection"))
        {
            // EnforcementMode maps Enabled to Enforce and AuditOnly to Audit; any other value,
            // including a missing attribute, becomes Not configured.
            string type = (string?)collection.Attribute("Type") ?? "Unknown";
            string mode = (string?)collection.Attribute("EnforcementMode") switch
            {
                "Enabled" => "Enforce",
                "AuditOnly" => "Audit",
                _ => "Not configured"
            };
            // Only the three file rule elements are counted; other children of the collection are
            // skipped and appear neither in the count nor in the rows.
            int ruleCount = 0;
            foreach (XElement rule in collection.Elements()
                .Where(e => e.Name.LocalName == "FilePublisherRule"
                    || e.Name.LocalName == "FilePathRule"
                    || e.Name.LocalName == "FileHashRule"))
            {
                ruleCount++;
                // Convert is an iterator, so the row count passed here is read once at the call. A
                // rule with two conditions starting at count 3 yields IDs ending _4 and _5, and
                // the next rule starts from 5, which keeps IDs unique across collections.
                foreach (AppLockerRuleRow row in Convert(type, rule,
                             import.Rules.Count))
                {
                    import.Rules.Add(type == "ManagedInstaller"
                        ? AsManagedInstaller(row) : row);
                }
            }
            import.Collections.Add(new AppLockerCollectionInfo(
                CollectionLabel(type), mode, ruleCount));
        }
        return import;
    }

    /// <summary>
    /// A managed installer rule names which software's installs App Control
    /// should trust. App Control reads it from the AppLocker policy, so it
    /// stays there rather than being copied across.
    /// </summary>
    private static AppLockerRuleRow AsManagedInstaller(AppLockerRuleRow r)
        => Row(r.Collection, r.Kind, r.Name, r.Description, r.Action,
            r.AppliesTo, r.Condition, r.Exceptions,
            "Nothing to convert. Leave this rule in AppLocker.",
            AppLockerConversion.StaysInAppLocker,
            "A managed installer rule does not allow or block anything by "
            + "itself. It names the installer (for example Intune or "
            + "Configuration Manager) whose installs App Control should trust. "
            + "App Control reads it from the AppLocker policy, so keep it "
            + "there. To use it, the App Control policy needs the option "
            + "Enabled:Managed Installer, and the files the installer writes "
            + "become trusted.", "", r.ID);

    /// <summary>
    /// Maps the collection Type to the label shown in rows and the summary; an unknown type,
    /// including the Unknown fallback, passes through unchanged.
    /// </summary>
    private static string CollectionLabel(string type) => type switch
    {
        "ManagedInstaller" => "Managed installer",
        "Exe" => "Executables",
        "Dll" => "DLLs",
        "Msi" => "Installers",
        "Script" => "Scripts",
        "Appx" => "Packaged apps",
        _ => type
    };

    /// <summary>
    /// Yields one row per condition of the rule. n is the number of rows already made and is
    /// incremented before each ID is formed, so IDs continue from the rows before this rule.
    /// </summary>
    private static IEnumerable<AppLockerRuleRow> Convert(string type,
        XElement rule, int n)
    {
        string name = (string?)rule.Attribute("Name") ?? "(unnamed)";
        string description = (string?)rule.Attribute("Description") ?? "";
        // A missing UserOrGroupSid is treated as Everyone, so that rule gets no scoping note.
        string sid = (string?)rule.Attribute("UserOrGroupSid") ?? EveryoneSid;
        // Any Action other than Deny, compared without case, counts as Allow, and so does a
        // missing Action.
        bool allow = !string.Equals((string?)rule.Attribute("Action"), "Deny",
            StringComparison.OrdinalIgnoreCase);
        string action = allow ? "Allow" : "Deny";
        string who = AppLockerMigrationService.Account(sid);
        bool everyone = string.Equals(sid, EveryoneSid,
            StringComparison.OrdinalIgnoreCase);
        string collectionLabel = CollectionLabel(type);

        // Exceptions are flattened into one text. An empty string means the rule has none, and the
        // checks below test exactly that emptiness.
        string exceptions = AppLockerMigrationService.Describe(
            rule.Elements().FirstOrDefault(e => e.Name.LocalName == "Exceptions")
                ?.Elements());
        // Null when the rule has no Conditions wrapper; each branch below then yields no rows for
        // the rule.
        XElement? conditions = rule.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Conditions");

        // Notes that hold for every row made from this rule. Each row adds
        // its own notes on top of these.
        var reasons = new List<string>();
        // Any SID other than Everyone counts as scoped, even a broad group such as BUILTIN\Users.
        if (!everyone)
        {
            reasons.Add(
                $"AppLocker limits this rule to {who}. App Control "
                + "cannot scope a rule to a user or group, so it would "
                + "apply to everyone on the device.");
        }
        if (exceptions.Length > 0)
        {
            reasons.Add(
                "AppLocker exceptions have no equivalent on a single "
                + "App Control rule. A separate Deny rule would be "
                + "broader, so review these by hand.");
        }
        if (type == "Dll")
        {
            reasons.Add(
                "App Control checks DLLs with the same rules as "
                + "executables; no separate DLL rule type is needed.");
        }
        if (type == "Script")
        {
            reasons.Add(
                "App Control handles scripts differently: PowerShell "
                + "runs in Constrained Language Mode and script hosts "
                + "are limited when a policy is enforced. A script rule "
                + "here does not allow an unsigned script the way "
                + "AppLocker does.");
        }
        if (type == "Appx")
        {
            reasons.Add(
                "Packaged apps are matched by package family name in "
                + "App Control. Use Allow Applications or the App and "
                + "File Scanner on a machine with the app installed to "
                + "resolve it.");
        }
        // Scoping, exceptions and the Script and Appx collections force a Review grade. The DLL
        // note is informational only and does not change the grade.
        bool notConvertible = !everyone || exceptions.Length > 0
            || type is "Script" or "Appx";

        if (rule.Name.LocalName == "FilePathRule")
        {
            foreach (string raw in (conditions?.Elements()
                    .Where(e => e.Name.LocalName == "FilePathCondition")
                    ?? Array.Empty<XElement>())
                .Select(c => (string?)c.Attribute("Path") ?? ""))
            {
                n++;
                string expanded = AppLockerMigrationService.ExpandPath(raw);
                string rid = $"ID_{(allow ? "ALLOW" : "DENY")}_AL_{n}";
                // AppLocker's allow-all default rule. In App Control an
                // allow-all rule removes the protection rather than
                // recreating it, so no rule is written for it.
                if (allow && AppLockerMigrationService.IsEverything(raw))
                {
                    // Only allow rules are caught here, and the raw path is tested, not the
                    // expanded one. A Deny on the same path falls through and is written as a Deny
                    // rule.
                    yield return AppLockerMigrationService.Row(CollectionLabel(type),
                        "File path", name, description, action, who,
                        $"Path {raw}", exceptions,
                        "No rule written. It would allow every file for every user.",
                        AppLockerConversion.NotConverted,
                        AppLockerMigrationService.JoinNotes(reasons,
                            "This is the AppLocker default rule that lets administrators "
                            + "run anything. In App Control an allow-all rule removes "
                            + "the protection, and administrators are not a separate "
                            + "group. Leave it out and add specific rules for what "
                            + "administrators need."), "", rid);
                    continue;
                }
                // A wildcard in the middle is not valid in App Control even
                // though AppLocker accepts it.
                bool interiorWildcard = expanded.TrimEnd('*').Contains('*')
                    || expanded.Contains("*\\*");
                // Any percent sign left after ExpandPath means a variable outside the four it
                // maps, so the path cannot be used as written.
                bool unresolved = expanded.Contains('%');
                // The XML is built even for rows graded Review so it can be shown. XElement
                // escapes the attribute values, and the friendly name is cut to 80 characters.
                var xml = new XElement(allow ? "Allow" : "Deny",
                    new XAttribute("ID", rid),
                    new XAttribute("FriendlyName", AppLockerMigrationService.Trim(name, 80)),
                    new XAttribute("FilePath", expanded)).ToString(SaveOptions.DisableFormatting);
                // Each row copies the shared reasons, so notes added for one condition do not leak
                // into the next row of the same rule.
                var notes = new List<string>(reasons);
                // Trailing asterisks are trimmed before the search, so C:\App\* is not flagged
                // while C:\App\*\bin\* is.
                if (interiorWildcard)
                {
                    notes.Add(
                        "The path has a wildcard in the middle. App Control "
                        + "accepts a wildcard only at the end of a path or in "
                        + "a file name.");
                }
                if (unresolved)
                {
                    notes.Add(
                        "The path uses a variable that was not expanded here. "
                        + "Replace it with the real path.");
                }
                // This note goes on every allow path row, including the ones graded Ready.
                if (allow)
                {
                    notes.Add(
                        "App Control honors an allow path rule only for locations "
                        + "that standard users cannot write to (checked at run "
                        + "time). A rule for a user-writable folder is ignored.");
                }
                // A row is Ready only when nothing flagged it. Ready rows pass their XML as xml;
                // flagged rows pass it as previewXml, which Row still stores in Xml, so
                // BuildPolicy relies on the grade and not on Xml alone to keep flagged rows out.
                yield return AppLockerMigrationService.Row(collectionLabel, "File path", name,
                    description, action, who, $"Path {raw}", exceptions,
                    $"{action} file rule, FilePath {expanded}",
                    notConvertible || interiorWildcard || unresolved
                        ? AppLockerConversion.Review
                        : AppLockerConversion.Ready,
                    string.Join("\n", notes),
                    notConvertible || interiorWildcard || unresolved ? "" : xml,
                    rid, previewXml: notConvertible || interiorWildcard || unresolved
                        ? xml : null);
            }
        }
        else if (rule.Name.LocalName == "FileHashRule")
        {
            // Every FileHash under every FileHashCondition becomes its own row, numbered in
            // document order.
            foreach (XElement hash in conditions?.Elements()
                .Where(e => e.Name.LocalName == "FileHashCondition")
                .SelectMany(c => c.Elements()
                    .Where(e => e.Name.LocalName == "FileHash"))
                ?? Array.Empty<XElement>())
            {
                n++;
                string data = ((string?)hash.Attribute("Data") ?? "").Trim();
                // A 0x prefix is dropped so that only the hex digits reach the Hash attribute,
                // which is then upper-cased; 0xab12 becomes AB12.
                if (data.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    data = data[2..];
                }
                // Without a SourceFileName, the rule name is used for the friendly name and the
                // condition text.
                string source = (string?)hash.Attribute("SourceFileName") ?? name;
                string rid = $"ID_{(allow ? "ALLOW" : "DENY")}_AL_{n}";
                var xml = new XElement(allow ? "Allow" : "Deny",
                    new XAttribute("ID", rid),
                    new XAttribute("FriendlyName", AppLockerMigrationService.Trim(source, 80)),
                    new XAttribute("Hash", data.ToUpperInvariant())).ToString(
                        SaveOptions.DisableFormatting);
                var notes = new List<string>(reasons);
                notes.Add(
                    "AppLocker hashes a signed program with the Authenticode "
                    + "hash, which App Control also uses. Confirm in audit "
                    + "mode that the file matches.");
                // The summary shows at most the first 16 hex digits and an ellipsis, and Math.Min
                // keeps a shorter hash from throwing. The hash type falls back to SHA256 when
                // absent, and hash rows are Ready unless the rule-level checks flagged them.
                yield return AppLockerMigrationService.Row(collectionLabel, "File hash", name,
                    description, action, who,
                    $"{(string?)hash.Attribute("Type") ?? "SHA256"} hash of {source}",
                    exceptions,
                    $"{action} file rule, Hash {data.ToUpperInvariant()[..Math.Min(16, data.Length)]}… ({source})",
                    notConvertible
                        ? AppLockerConversion.Review
                        : AppLockerConversion.Ready,
                    string.Join("\n", notes),
                    notConvertible ? "" : xml, rid,
                    previewXml: notConvertible ? xml : null);
            }
        }
        else // FilePublisherRule
        {
            foreach (XElement pub in conditions?.Elements()
                .Where(e => e.Name.LocalName == "FilePublisherCondition")
                ?? Array.Empty<XElement>())
            {
                n++;
                // A missing publisher, product or binary attribute is read as the * wildcard, so
                // it places no limit on that field.
                string publisher = (string?)pub.Attribute("PublisherName") ?? "*";
                string product = (string?)pub.Attribute("ProductName") ?? "*";
                string binary = (string?)pub.Attribute("BinaryName") ?? "*";
                XElement? range = pub.Elements().FirstOrDefault(e =>
                    e.Name.LocalName == "BinaryVersionRange");
                // Without a BinaryVersionRange, or with a * bound, that end of the range stays
                // open.
                string low = (string?)range?.Attribute("LowSection") ?? "*";
                string high = (string?)range?.Attribute("HighSection") ?? "*";
                string range_text = low == "*" && high == "*"
                    ? "any version"
                    : low != "*" && high != "*"
                        ? $"version {low} to {high}"
                        : low != "*"
                            ? $"version {low} and later"
                            : $"version up to {high}";

                string display = $"Publisher {publisher}, product {product}, "
                    + $"file {binary}, {range_text}";

                // Lists only the fields that narrow the signer. With product, file and both
                // versions all *, the text says the rule covers all files from the signer.
                var builderNotes = new List<string>();
                if (product != "*")
                {
                    builderNotes.Add($"ProductName {product}");
                }
                if (binary != "*")
                {
                    builderNotes.Add($"FileName {binary}");
                }
                if (low != "*")
                {
                    builderNotes.Add($"MinimumFileVersion {low}");
                }
                if (high != "*")
                {
                    builderNotes.Add($"MaximumFileVersion {high}");
                }
                string signer = publisher == "*"
                    ? "Any signed file"
                    : $"Signer {publisher}";
                string piece = $"{action} {(builderNotes.Count == 0
                    ? "signer rule (all files from the signer)"
                    : "signer rule pinned to " + string.Join(", ", builderNotes))}: {signer}";

                var notes = new List<string>(reasons);
                notes.Add(
                    "App Control pins a signer to its issuing certificate "
                    + "(a TBS hash), and AppLocker stores only the publisher "
                    + "name. Run the App and File Scanner on a machine with "
                    + "this software to get the signer rule, or add the "
                    + "signer from a block event.");
                if (publisher == "*")
                {
                    notes.Add(
                        "Publisher * means any signed file. That is far "
                        + "broader in App Control; consider the Signed and "
                        + "Reputable template instead.");
                }

                // Publisher rows never carry XML, because only a name is known and not the
                // certificate. They are graded NeedsSigner unless scoping, exceptions, an Appx
                // collection or a * publisher makes them Review, and the publisher details are
                // kept in Pub.
                yield return AppLockerMigrationService.Row(collectionLabel, "Publisher", name,
                    description, action, who, display, exceptions,
                    piece, type == "Appx" || !everyone || exceptions.Length > 0
                        || publisher == "*"
                        ? AppLockerConversion.Review
                        : AppLockerConversion.NeedsSigner,
                    string.Join("\n", notes), "", $"ID_{(allow ? "ALLOW" : "DENY")}_AL_{n}",
                    pub: new AppLockerPublisherInfo(publisher, product, binary,
                        low, high, allow));
            }
        }
    }

    /// <summary>
    /// Builds one row from the values Convert gathers. Xml holds the policy XML when there is some,
    /// otherwise the preview, and otherwise an empty string, so a display can show XML for Review
    /// rows too.
    /// </summary>
    private static AppLockerRuleRow Row(string collection, string kind,
        string name, string description, string action, string who,
        string condition, string exceptions, string inAppControl,
        AppLockerConversion conversion, string notes, string xml, string id,
        string? previewXml = null, AppLockerPublisherInfo? pub = null)
        => new()
        {
            Pub = pub, Collection = collection, Kind = kind, Name = name,
            Description = description, Action = action, AppliesTo = who,
            Condition = condition, Exceptions = exceptions,
            InAppControl = inAppControl, Conversion = conversion, Notes = notes,
            Xml = xml.Length > 0 ? xml : previewXml ?? "", ID = id
        };

    /// <summary>
    /// The account a rule's UserOrGroupSid names: the well-known groups by name, any other SID
    /// as Windows resolves it, or the SID itself when it cannot be resolved (another domain, or
    /// not on Windows).
    /// </summary>
    private static string Account(string sid)
    {
        // Well-known SIDs are matched after trimming and upper-casing, so s-1-5-32-544 still reads
        // BUILTIN\Administrators.
        switch (sid.Trim().ToUpperInvariant())
        {
            case EveryoneSid: return "Everyone";
            case "S-1-5-32-544": return "BUILTIN\\Administrators";
            case "S-1-5-32-545": return "BUILTIN\\Users";
            case "S-1-5-32-546": return "BUILTIN\\Guests";
            case "S-1-5-11": return "Authenticated Users";
            case "S-1-5-18": return "SYSTEM";
            case "S-1-5-19": return "LOCAL SERVICE";
            case "S-1-5-20": return "NETWORK SERVICE";
        }
        try
        {
            // Any other SID is looked up by Windows. A malformed SID, an account that cannot be
            // mapped or a platform without this lookup throws, and the raw SID text is returned
            // instead.
            return new System.Security.Principal.SecurityIdentifier(sid)
                .Translate(typeof(System.Security.Principal.NTAccount)).Value;
        }
        catch (Exception)
        {
            return sid;
        }
    }

    /// <summary>
    /// Adds one extra note after the shared reasons without changing the list, which stays in use
    /// for later rows.
    /// </summary>
    private static string JoinNotes(List<string> notes, string extra)
        => string.Join("\n", notes.Append(extra));

    /// <summary>
    /// Cuts the text to max characters; shorter text is returned unchanged.
    /// </summary>
    private static string Trim(string s, int max)
        => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Matches only these four exact forms after trimming, compared with case, so C:\* or
    /// %OSDRIVE%\Folder\* is not treated as allow-all.
    /// </summary>
    private static bool IsEverything(string path)
    {
        string t = path.Trim();
        return t == "*" || t == "*.*"
            || t == @"%OSDRIVE%\*" || t == @"%OSDRIVE%\*.*";
    }

    /// <summary>
    /// Joins the children of an Exceptions element with semicolons. Null means the rule has no
    /// Exceptions element and gives an empty string, and unknown child names are skipped.
    /// </summary>
    private static string Describe(IEnumerable<XElement>? exceptions)
    {
        if (exceptions == null)
        {
            return "";
        }
        var bits = new List<string>();
        foreach (XElement e in exceptions)
        {
            switch (e.Name.LocalName)
            {
                case "FilePathCondition":
                    bits.Add($"path {(string?)e.Attribute("Path")}");
                    break;
                case "FilePublisherCondition":
                    // Trim removes the trailing space when BinaryName is missing.
                    bits.Add(($"publisher {(string?)e.Attribute("PublisherName")} "
                        + $"{(string?)e.Attribute("BinaryName")}").Trim());
                    break;
                case "FileHashCondition":
                    // Only the first FileHash of the condition is named; with no entry or no
                    // SourceFileName the text reads hash of a file.
                    string hash_source = e.Elements().FirstOrDefault()
                        ?.Attribute("SourceFileName")?.Value ?? "a file";
                    bits.Add($"hash of {hash_source}");
                    break;
            }
        }
        return string.Join("; ", bits);
    }

    /// <summary>AppLocker paths use variables that are not always set the same
    /// way, and App Control accepts only a few of them, so this maps the common
    /// roots to fixed paths rather than handing the policy a variable it may
    /// not expand.</summary>
    public static string ExpandPath(string path)
    {
        // Values come from the running process, so the result differs by machine; the fallbacks
        // apply only when a variable is unset.
        string windir = Environment.GetEnvironmentVariable("SystemRoot")
            ?? @"C:\Windows";
        string system_drive = Environment.GetEnvironmentVariable("SystemDrive")
            ?? @"C:";
        var map = new (string Var, string Value)[]
        {
            ("%WINDIR%", windir),
            ("%SYSTEM32%", windir + @"\System32"),
            ("%PROGRAMFILES%",
                Environment.GetEnvironmentVariable("ProgramFiles")
                ?? @"C:\Program Files"),
            ("%OSDRIVE%", system_drive)
        };
        string r = path;
        // Each variable is replaced wherever it appears, ignoring case: with SystemRoot set to
        // C:\Windows, %system32%\drivers\* becomes C:\Windows\System32\drivers\*. Other variables
        // stay as they are, and Convert flags them.
        foreach (var (var, value) in map)
        {
            r = r.Replace(var, value, StringComparison.OrdinalIgnoreCase);
        }
        return r;
    }

    /// <summary>
    /// Builds an App Control policy on the Default Windows template from the
    /// rules that converted.
    /// </summary>
    public static (string Xml, int Count) BuildPolicy(AppLockerImport import,
        string friendlyName = "AppLocker migration")
    {
        // Only Ready rows with XML are used; Review, NeedsSigner and other rows stay out even when
        // they carry preview XML. With none, an empty string and zero come back instead of a
        // policy with no rules.
        var convertible = import.Rules
            .Where(r => r.Conversion == AppLockerConversion.Ready
                && r.Xml.Length > 0)
            .ToList();
        if (convertible.Count == 0)
        {
            return ("", 0);
        }
        // Rows with signer XML go in as signers, and any file attribute XML they carry joins the
        // other rows' XML; the rest go in as plain rules together with their IDs.
        var signers = convertible.Where(r => r.SignerXml.Length > 0).ToList();
        var others = convertible.Where(r => r.SignerXml.Length == 0).ToList();
        // The note records local time, machine name and user name, so its text differs between
        // builds.
        string note = $"{DateTime.Now:yyyy-MM-dd HH:mm} Dalvoza converted "
            + $"{convertible.Count} AppLocker rule(s) from "
            + $"{Environment.MachineName} by {Environment.UserName}. Starts in audit mode.";
        // A new upper-case GUID in braces is passed on each call, so two builds of the same import
        // never receive the same GUID.
        string xml = AppControlPolicyTemplateService.BuildPolicy(
            AppControlPolicyTemplate.DefaultWindows,
            others.Select(r => r.Xml)
                .Concat(signers.Where(r => r.FileAttribXml.Length > 0)
                    .Select(r => r.FileAttribXml)),
            signers.Select(r => r.SignerXml),
            others.Select(r => r.ID), Array.Empty<string>(),
            signers.Select(r => r.SignerId), Array.Empty<string>(),
            friendlyName, "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
            null, note);
        // The count is the number of Ready rows used, signer rows included.
        return (xml, convertible.Count);
    }

    /// <summary>
    /// A plain text report of the import: the summary, then the details of
    /// each rule.
    /// </summary>
    public static string BuildReport(AppLockerImport import)
    {
        var sb = new StringBuilder();
        sb.AppendLine("AppLocker to App Control migration report");
        // The timestamp uses the current culture's short date and time pattern.
        sb.AppendLine(
            $"{DateTime.Now.ToString("g", System.Globalization.CultureInfo.CurrentCulture)} "
            + $"on {Environment.MachineName}");
        sb.AppendLine();
        sb.AppendLine(import.Summary());
        // Rules are numbered from 1 in the order Parse added them, across all collections.
        int i = 0;
        foreach (AppLockerRuleRow rule in import.Rules)
        {
            sb.AppendLine().AppendLine($"---- {++i}. ----");
            sb.Append(rule.DetailText());
        }
        return sb.ToString();
    }
}
