/*
 * Keeps a static, case-insensitive table from reported endpoint setting names to SettingReference
 * entries describing each control, its management paths, the registry key and value that hold it,
 * and the usual causes of a change. Two builder methods produce the repetitive exclusion and
 * firewall entries, and shared constants supply key roots and cause texts reused across many
 * entries. For looks an entry up by name, while Count and Fields expose the table. WhereItIsSetNow
 * takes an entry, opens the local or a named remote HKLM hive, checks for the value under the
 * policy key and the local key, and returns a sentence saying which of four cases holds.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalvoza.Services.Agent;

/// <summary>
/// Per-setting reference material for the reported endpoint controls: what each one does,
/// where it is managed, where its value lives, and what usually changes it.
/// </summary>
public static class SettingReferences
{
    /// <summary>
    /// Root of the policy-side Defender key, the tree that WhereItIsSetNow treats as asserted by a
    /// management channel. It starts with HKLM\, which HasValue requires before it strips those
    /// five characters and opens the rest under the local machine hive. A root from any other hive
    /// would make every lookup built on it return false without an error, so the prefix has to
    /// stay.
    /// </summary>
    private const string DefPol = @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender";
    /// <summary>
    /// Root of the local Defender key, the counterpart of DefPol that WhereItIsSetNow reads to
    /// decide whether a value was set on the machine itself. Entries pair the two roots with the
    /// same suffix, so DefPol + Rtp and DefLoc + Rtp name the same subkey under the policy tree and
    /// the local tree, and the same ValueName is looked up in both.
    /// </summary>
    private const string DefLoc = @"HKLM\SOFTWARE\Microsoft\Windows Defender";
    /// <summary>
    /// Subkey suffixes begin with a backslash so they can be appended directly to a root: DefLoc +
    /// Rtp gives HKLM\SOFTWARE\Microsoft\Windows Defender\Real-Time Protection. Dropping the
    /// leading backslash would run the two names together into a key that never exists, which
    /// HasValue reports as absent rather than as an error, so the mistake would only show up as a
    /// wrong sentence.
    /// </summary>
    private const string Rtp    = @"\Real-Time Protection";
    /// <summary>
    /// Exploit Guard suffix used as a middle segment: entries append a further suffix after it, so
    /// DefPol + Eg + \Network Protection joins three pieces into one policy path. It follows the
    /// same leading-backslash rule as Rtp, and the segment contains spaces, which is fine because
    /// HasValue only rejects spaces in the value name, not in the key path.
    /// </summary>
    private const string Eg     = @"\Windows Defender Exploit Guard";

    /// <summary>
    /// Group Policy path prefix shared by the Defender entries; each appends its own step beginning
    /// with a space and &gt;, so behaviour monitoring reads as this prefix followed by &gt;
    /// Real-time Protection &gt; Turn on behavior monitoring. WhereItIsSetNow does not read Gpo, so
    /// this text only affects what is shown, never what is looked up.
    /// </summary>
    private const string GpoAv =
        @"Computer Configuration > Administrative Templates > Microsoft Defender Antivirus";

    /// <summary>
    /// Shared cause text placed in the Causes arrays of many entries, including all three firewall
    /// profiles through FirewallEntry. Because it is a const, every use is the identical string, so
    /// editing it rewords the cause for all of those settings at once; a setting that needs
    /// different wording should get its own literal instead of an edit here.
    /// </summary>
    private const string PolicyStoppedApplying =
        "The policy stopped applying rather than changing - the device left an Intune " +
        "assignment group, an assignment filter changed, a co-management workload moved, or " +
        "a GPO's OU or security filtering changed. The value falls back to whatever was " +
        "local, so nothing is reported as an error anywhere.";

    /// <summary>
    /// Shared cause text for a change made on the machine itself. Several entries extend it with +,
    /// for example behaviour monitoring and network inspection, and the compiler joins those into
    /// single strings. The const ends with a full stop and every extension begins with a space, so
    /// the joined text reads as two sentences; that pairing has to be kept when either side is
    /// edited.
    /// </summary>
    private const string LocalAdminAction =
        "An administrator or a script changed it on the machine, through Set-MpPreference, " +
        "the Windows Security app, or a deployment or remediation script.";

    /// <summary>
    /// Shared tampering cause, used bare in several entries and extended with + in the controlled
    /// folder access entry. Being const, it can be referenced from the Map initializer wherever it
    /// sits in the class, since its value is substituted at compile time rather than assigned
    /// during static initialization.
    /// </summary>
    private const string Tampering =
        "Tampering. Disabling this is a standard step in commodity malware and in hands-on " +
        "intrusions. It needs local administrator rights, and tamper protection blocks it - " +
        "so check whether tamper protection was on at the time.";

    /// <summary>
    /// Builds one of the three exclusion entries, each call creating a new SettingReference. kind
    /// fills the title, so path gives Defender path exclusions; what is placed before a fixed
    /// warning sentence; csp is appended to the Defender CSP path, so ExcludedPaths gives
    /// ./Device/Vendor/MSFT/Policy/Config/Defender/ExcludedPaths. The entry sets NotInRegistry, so
    /// WhereItIsSetNow returns an empty string for it even though PolicyKey and LocalKey are filled
    /// in: those keys hold one value per excluded item rather than one named value, and the
    /// ValueName here is descriptive text that HasValue would reject for its spaces anyway.
    /// </summary>
    private static SettingReference ExclusionEntry(string kind, string what, string csp) => new()
    {
        Title     = "Defender " + kind + " exclusions",
        What      = what + " Defender does not scan what is excluded, at all - an exclusion is a hole, " +
                    "not a reduced level of checking. Attackers look for the exclusion list early, because " +
                    "writing a payload into an already-excluded folder is easier than evading the engine.",
        Intune    = "Endpoint security > Antivirus > Microsoft Defender Antivirus Exclusions",
        Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/" + csp,
        Gpo       = GpoAv + " > Exclusions",
        PolicyKey = DefPol + @"\Exclusions",
        LocalKey  = DefLoc + @"\Exclusions",
        ValueName = "one value per exclusion, the name being the excluded item",
        NotInRegistry = true,
        Values    = "The value's data is ignored; presence of the name is what excludes it.",
        Causes    = new[]
        {
            "An application vendor's documented exclusion list was applied - database, backup and " +
                "development tools all ship them, and they are frequently much broader than they " +
                "need to be.",
            "A false positive was resolved by excluding the path rather than by submitting the sample.",
            "A developer or a local administrator excluded a working folder to make a build faster.",
            "Tampering. Adding an exclusion is the quietest way to create a safe place to work, it " +
                "survives reboots, and it generates no alert of its own.",
        },
        Attribution = "Exclusions set by policy appear under the Policies key and cannot be removed " +
                      "locally; ones set with Add-MpPreference appear under the local key. Dalvoza " +
                      "reports which, below. Get-MpPreference shows the merged effective list, which is " +
                      "what actually applies.",
    };

    /// <summary>
    /// Builds the three firewall profile entries. regProfile is the registry name of the profile,
    /// appended to the local key; the policy key uses PrivateProfile in place of StandardProfile.
    /// </summary>
    private static SettingReference FirewallEntry(string name, string regProfile, string what) => new()
    {
        Title     = "Windows Firewall - " + name + " profile",
        What      = $"The {name} profile is {what}. Windows applies exactly one profile per network " +
                    "adapter at a time, so a machine with the profile off is unprotected on that class " +
                    "of network regardless of how the other two are configured.",
        Intune    = "Endpoint security > Firewall > Microsoft Defender Firewall",
        Csp       = @"./Vendor/MSFT/Firewall/MdmStore/" +
                    (regProfile == "StandardProfile" ? "PrivateProfile" : regProfile) + "/EnableFirewall",
        Gpo       = @"Computer Configuration > Windows Settings > Security Settings > Windows Defender " +
                    "Firewall with Advanced Security > Windows Defender Firewall Properties",
        PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\WindowsFirewall\" +
                    (regProfile == "StandardProfile" ? "PrivateProfile" : regProfile),
        LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + regProfile,
        ValueName = "EnableFirewall",
        Values    = "1 = on, 0 = off.",
        Causes    = new[]
        {
            "An application installer or a VPN client turned the profile off to make its own traffic " +
                "work. This is the most common cause by some distance.",
            "A third-party firewall took over the profile.",
            PolicyStoppedApplying,
            "Tampering - disabling the firewall is a standard step before lateral movement, and it is " +
                "usually accompanied by a new inbound rule rather than replacing one.",
        },
        Attribution = "Firewall configuration changes are logged in Microsoft-Windows-Windows Firewall " +
                      "With Advanced Security/Firewall, including which profile and, for some changes, " +
                      "the process that made them.",
    };

    /// <summary>
    /// Returns the entry stored for a setting name, or null when the name is blank or has no entry.
    /// Lookup goes through Map's OrdinalIgnoreCase comparer, so realtimeprotectionenabled finds the
    /// same entry as RealTimeProtectionEnabled, but the name is not trimmed, so a leading or
    /// trailing space makes it miss and return null. Each call for a given key returns the same
    /// instance held in Map rather than building a fresh one, and the result is what callers pass
    /// on to WhereItIsSetNow.
    /// </summary>
    public static SettingReference For(string field)
    {
        // The blank check runs first because Dictionary.TryGetValue throws ArgumentNullException
        // for a null key; with || short-circuiting, null, empty and whitespace-only names never
        // reach the dictionary and yield null exactly like any unknown name, so callers only ever
        // have null to test for.
        if (string.IsNullOrWhiteSpace(field) || !Map.TryGetValue(field, out var reference))
            return null;
        // Reached only on a hit, so a non-null result always comes from Map and null is the single
        // signal that there is no reference material for the name.
        return reference;
    }

    /// <summary>
    /// Number of entries in Map, read straight from the dictionary, so it follows additions and
    /// removals in the initializer with no separate count to keep in step.
    /// </summary>
    public static int Count => Map.Count;

    /// <summary>
    /// The setting names as written in the initializer, such as RealTimeProtectionEnabled, rather
    /// than in whatever casing a caller later uses with For. Dictionary does not promise an
    /// enumeration order, so a caller that needs a stable listing should sort these names itself.
    /// </summary>
    public static IEnumerable<string> Fields => Map.Keys;

    /// <summary>
    /// Produces one sentence describing where an entry's value is set on this or another machine,
    /// or an empty string when there is nothing to report. r must not be null, since its fields are
    /// read directly. machine defaults to null and is passed to WmiConnection.IsLocal; whenever
    /// that returns false the name is treated as a remote machine and its registry is opened
    /// remotely. The answer depends only on whether the value name exists under each key, never on
    /// its data, so DisableRealtimeMonitoring set to 0 under the local key still counts as set
    /// locally.
    /// </summary>
    public static string WhereItIsSetNow(SettingReference r, string machine = null)
    {
        // Entries flagged NotInRegistry, which in this table include the exclusions, ASR rules,
        // both App Control entries, BitLocker, the TPM and local administrators, return before any
        // registry access, because a single named value does not describe their state. This empty
        // string is the same one returned when the hive cannot be opened, so a caller cannot tell
        // the two apart from the result alone.
        if (r.NotInRegistry)
            return "";

        // Chooses between the local hive and a remote one. When remote, the machine name is
        // trimmed both for display and when connecting, so a name passed as PC01 with surrounding
        // spaces is shown as PC01 and opened as PC01.
        bool remote = !WmiConnection.IsLocal(machine);
        // The location phrase is spliced into every returned sentence. A remote name is wrapped in
        // ** so it renders bold wherever the result is shown as Markdown, matching the markers the
        // sentences already use around their key phrase; the local case reads as plain this
        // machine.
        string where = remote ? "**" + machine.Trim() + "**" : "this machine";

        // Both flags are declared outside the try so they can be read after it. The compiler
        // accepts reading them only because the catch block returns, which leaves normal
        // completion of the try, with both assigned, as the one path to the checks below.
        bool byPolicy;
        bool locally;
        // The try mainly covers opening the root: RegistryKey.OpenRemoteBaseKey throws when the
        // remote machine cannot be reached, its remote registry is unavailable or access is
        // refused. HasValue already turns its own failures into false, so exceptions from the two
        // lookups do not reach the catch.
        try
        {
            // The using statement releases the remote base key once both lookups are done. Both
            // lookups go through this one root, so the policy answer and the local answer always
            // come from the same machine and are read one straight after the other.
            using (RegistryKey root = remote
                       ? RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine.Trim())
                       : Registry.LocalMachine)
            {
                // Checks the policy-side key. Entries whose PolicyKey is empty, such as tamper
                // protection, passive mode, Smart App Control, Secure Boot, onboarding and the
                // sensor service, always get false here, so for them the outcome can only be the
                // local sentence or the not-present sentence.
                byPolicy = HasValue(root, r.PolicyKey, r.ValueName);
                // Checks the local key with the same value name. Entries whose LocalKey is empty,
                // such as Edge SmartScreen, script block logging and automatic updates, always get
                // false here, so for them the outcome can only be the policy sentence or the
                // not-present sentence.
                locally  = HasValue(root, r.LocalKey, r.ValueName);
            }
        }
        catch
        {
            // Any failure to open the hive yields an empty string rather than an error, the same
            // result as a non-registry entry, so an empty result means nothing could be said, not
            // that the value is absent; the absent case has its own sentence further down.
            return "";
        }

        // The combined case is tested first; if the policy-only test came first it would also
        // match here and the local value would go unreported. Example: DisableRealtimeMonitoring
        // present under both the policy and the local Real-Time Protection keys gives this
        // sentence, whatever data either copy holds.
        if (byPolicy && locally)
            return "Right now " + where + " has the value set **both by policy and locally**. The " +
                   "policy value wins, so change it in the console - editing the local one will appear " +
                   "to work and then revert.";

        // Reached only when the value exists under the policy key and not under the local key,
        // since the combined case has already returned. For an entry with an empty LocalKey this
        // is the only positive outcome, as with EnableScriptBlockLogging under the PowerShell
        // policy key.
        if (byPolicy)
            return "Right now " + where + " has the value set **under the Policies key**, so it is " +
                   "being asserted by Intune or Group Policy. Change it there; a local edit will not " +
                   "survive the next policy refresh.";

        // Reached when only the local key holds the value. For an entry with an empty PolicyKey
        // this is the only positive outcome, as when TamperProtection is present under the
        // Defender Features key or fDenyTSConnections is present under the Terminal Server key
        // with no policy copy.
        if (locally)
            return "Right now " + where + " has the value set **locally and not by policy**. That " +
                   "points at Set-MpPreference, a script, an installer or the Windows Security app " +
                   "rather than at a console - though a policy that applied and was later withdrawn " +
                   "also leaves this state behind.";

        // The fallback covers every remaining case: neither key holds the value, a key path is
        // empty or outside HKLM, or the value name contains a space. So an entry whose
        // NotInRegistry is false but whose ValueName is descriptive, such as
        // ExploitProtectionDepEnabled with its two names joined by a slash, always lands here
        // whatever the machine actually holds.
        return "Right now the value is **not present under either key** on " + where + ", so the " +
               "machine is on the Windows default and nothing is asserting it.";
    }

    /// <summary>
    /// Reports whether valueName exists under the given HKLM path of root, returning false for
    /// every input it cannot or will not look up instead of throwing. It checks existence only:
    /// GetValue returns the value's data, and any non-null data, including 0, counts as present,
    /// which is why the inverted Disable values are reported as set even when their data means on.
    /// </summary>
    private static bool HasValue(RegistryKey root, string hklmPath, string valueName)
    {
        // Blank arguments return false, which is how the empty PolicyKey, LocalKey and ValueName
        // strings used by many entries are treated as nothing to check rather than as lookups of
        // the hive root.
        if (string.IsNullOrWhiteSpace(hklmPath) || string.IsNullOrWhiteSpace(valueName))
            return false;
        // Only HKLM paths are accepted because root is always the local machine hive, local or
        // remote. The comparison ignores case, so hklm\ also passes. This also rejects file-system
        // locations held in LocalKey, such as the App Control CiPolicies folder, though those
        // entries already stop at the NotInRegistry check.
        if (!hklmPath.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
            return false;
        // A space in the name marks descriptive text rather than a real value name, as in one
        // value per rule GUID or DeployConfigCIPolicy / ConfigCIPolicyFilePath, so it is not
        // looked up. Real value names in this table, such as DisableRealtimeMonitoring or
        // fDenyTSConnections, contain no spaces; key paths may, as Windows Defender does, and are
        // not checked for them.
        if (valueName.Contains(' '))
            return false;

        // Failures while opening the subkey or reading the value, such as a SecurityException when
        // access is denied or an I/O error from a remote hive, are absorbed here so that one
        // unreadable key cannot stop WhereItIsSetNow from checking the other.
        try
        {
            using RegistryKey key = root.OpenSubKey(hklmPath.Substring(5));
            // Substring(5) strips the five characters of HKLM\, so
            // HKLM\SYSTEM\CurrentControlSet\Control\Lsa is opened as
            // SYSTEM\CurrentControlSet\Control\Lsa relative to root. OpenSubKey with one argument
            // opens read-only and returns null for a missing key; the null-conditional then yields
            // null, so a missing key and a missing value both become false, and the using disposes
            // the subkey when one was opened.
            return key?.GetValue(valueName) != null;
        }
        catch
        {
            // Any exception becomes false, so WhereItIsSetNow reports an unreadable key the same
            // way as an absent one, ending in the not-present sentence if the other key is also
            // empty or unreadable.
            return false;
        }
    }

    /// <summary>
    /// The lookup table behind For, Count and Fields, built once during static initialization. The
    /// OrdinalIgnoreCase comparer makes key matching case-insensitive. Entries use indexer
    /// assignment rather than Add, so a repeated key, including one differing only in case,
    /// replaces the earlier entry instead of throwing. The initializer can call ExclusionEntry and
    /// FirewallEntry and read DefPol, GpoAv and the cause texts because those are all const; a
    /// static readonly field declared below Map would still be null when this runs, since static
    /// initializers execute in textual order.
    /// </summary>
    private static readonly Dictionary<string, SettingReference> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        // -- Defender engine and its protection modules -------------------------

        ["RealTimeProtectionEnabled"] = new()
        {
            Title     = "Real-time protection",
            What      = "The always-on scanning engine: it inspects files as they are written, opened " +
                        "and executed, and is what stops known malware before it runs. With it off, " +
                        "Defender still updates and still runs scheduled scans, so the machine can " +
                        "look healthy while nothing is being blocked in real time.",
            Intune    = @"Endpoint security > Antivirus > Microsoft Defender Antivirus > Turn on real-time protection",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/AllowRealtimeMonitoring",
            Gpo       = @"Computer Configuration > Administrative Templates > Microsoft Defender Antivirus > Real-time Protection > Turn off real-time protection",
            PolicyKey = DefPol + Rtp,
            LocalKey  = DefLoc + Rtp,
            ValueName = "DisableRealtimeMonitoring",
            Values    = "1 = protection off, 0 or absent = protection on. Note the inversion - the " +
                        "value is named for the disabled state.",
            Causes    = new[]
            {
                Tampering,
                LocalAdminAction,
                "A third-party antivirus was installed, which puts Defender into passive mode. " +
                "Check DefenderRunningMode in the same history before treating this as an incident.",
                PolicyStoppedApplying,
            },
            Attribution = "Defender records this itself as event 5007 in " +
                          "Microsoft-Windows-Windows Defender/Operational, with the old and new " +
                          "values and the registry path. That event is the best evidence available " +
                          "and it rotates, so pull it now.",
        },

        ["BehaviorMonitorEnabled"] = new()
        {
            Title     = "Behaviour monitoring",
            What      = "Watches what running processes actually do rather than what they are, which is " +
                        "how Defender catches fileless and living-off-the-land attacks that no signature " +
                        "covers. Several ASR rules and most of the cloud-delivered detections depend on it.",
            Intune    = @"Endpoint security > Antivirus > Microsoft Defender Antivirus > Allow behavior monitoring",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/AllowBehaviorMonitoring",
            Gpo       = GpoAv + " > Real-time Protection > Turn on behavior monitoring",
            PolicyKey = DefPol + Rtp,
            LocalKey  = DefLoc + Rtp,
            ValueName = "DisableBehaviorMonitoring",
            Values    = "1 = off, 0 or absent = on.",
            Causes    = new[]
            {
                LocalAdminAction +
                    " It is a common and misguided response to a performance complaint, because " +
                    "behaviour monitoring is what shows up in a CPU trace.",
                Tampering,
                PolicyStoppedApplying,
            },
        },

        ["OnAccessProtectionEnabled"] = new()
        {
            Title     = "On-access protection",
            What      = "Scanning of file and program activity as it happens. It is a component of real-time " +
                        "protection rather than a separate feature, so it going off on its own usually means " +
                        "one specific policy touched it.",
            Intune    = @"Settings catalog > Defender > Allow On Access Protection",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/AllowOnAccessProtection",
            Gpo       = GpoAv + " > Real-time Protection > Monitor file and program activity on your computer",
            PolicyKey = DefPol + Rtp,
            LocalKey  = DefLoc + Rtp,
            ValueName = "DisableOnAccessProtection",
            Values    = "1 = off, 0 or absent = on.",
            Causes    = new[] { LocalAdminAction, PolicyStoppedApplying, Tampering },
        },

        ["IoavProtectionEnabled"] = new()
        {
            Title     = "Downloaded file and attachment scanning",
            What      = "Scans files downloaded by a browser or opened from a mail attachment, using the " +
                        "mark-of-the-web to decide what came from outside. This is the control that covers " +
                        "the most common delivery route for commodity malware.",
            Intune    = @"Settings catalog > Defender > Allow IOAV Protection",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/AllowIOAVProtection",
            Gpo       = GpoAv + " > Real-time Protection > Scan all downloaded files and attachments",
            PolicyKey = DefPol + Rtp,
            LocalKey  = DefLoc + Rtp,
            ValueName = "DisableIOAVProtection",
            Values    = "1 = off, 0 or absent = on.",
            Causes    = new[] { LocalAdminAction, PolicyStoppedApplying, Tampering },
        },

        ["AntispywareEnabled"] = new()
        {
            Title     = "Antispyware engine",
            What      = "The antispyware half of the Defender engine. On current Windows builds the " +
                        "DisableAntiSpyware policy is ignored and tamper protection blocks it outright, " +
                        "so this reporting as off is more often a reporting artefact or a genuinely " +
                        "unmanaged build than a real change.",
            Intune    = "Not directly settable; controlled through the Antivirus profile as a whole.",
            Csp       = "",
            Gpo       = GpoAv + " > Turn off Microsoft Defender Antivirus (deprecated)",
            PolicyKey = DefPol,
            LocalKey  = DefLoc,
            ValueName = "DisableAntiSpyware",
            Values    = "1 = off, 0 or absent = on. Ignored on Windows builds where tamper protection " +
                        "is available and on.",
            Causes    = new[]
            {
                "A legacy image or build script that still sets DisableAntiSpyware, left over from " +
                "before Microsoft deprecated it.",
                "A third-party antivirus installing and handing Defender to passive mode.",
                Tampering,
            },
        },

        ["NisEnabled"] = new()
        {
            Title     = "Network inspection system",
            What      = "Defender's network-level inspection for exploit traffic against known " +
                        "vulnerabilities, applied to traffic the machine sends and receives. Distinct " +
                        "from network protection, which is about reputation of the destination rather " +
                        "than the shape of the traffic.",
            Intune    = @"Settings catalog > Defender > Allow Intrusion Prevention System",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/AllowIntrusionPreventionSystem",
            Gpo       = GpoAv + " > Network Inspection System",
            PolicyKey = DefPol + @"\NIS",
            LocalKey  = DefLoc + @"\NIS",
            ValueName = "DisableProtocolRecognition",
            Values    = "1 = off, 0 or absent = on.",
            Causes    = new[]
            {
                LocalAdminAction +
                    " Often disabled while chasing a network performance problem and then never " +
                    "turned back on.",
                PolicyStoppedApplying,
            },
        },

        ["CloudSyncEnabled"] = new()
        {
            Title     = "Cloud-delivered protection",
            What      = "Also called MAPS. Lets Defender ask the cloud about files it has not seen, which " +
                        "is where the great majority of new detections come from. With it off, the machine " +
                        "falls back to whatever is in the locally downloaded signatures, and block-at-first-" +
                        "sight stops working entirely.",
            Intune    = @"Endpoint security > Antivirus > Microsoft Defender Antivirus > Allow cloud protection (and Cloud block level)",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/AllowCloudProtection",
            Gpo       = GpoAv + @" > MAPS > Join Microsoft MAPS",
            PolicyKey = DefPol + @"\Spynet",
            LocalKey  = DefLoc + @"\Spynet",
            ValueName = "SpynetReporting",
            Values    = "0 = off, 1 = basic membership, 2 = advanced membership.",
            Causes    = new[]
            {
                "A privacy or data-residency decision applied deliberately by policy. This is the " +
                "one Defender control that gets turned off for reasons that are not about security, " +
                "so check with whoever owns the baseline before escalating.",
                PolicyStoppedApplying,
                LocalAdminAction,
                "A machine on an isolated or air-gapped network where the cloud service is " +
                "unreachable - the setting can be on while the capability is not.",
            },
        },

        ["PuaProtectionMode"] = new()
        {
            Title     = "Potentially unwanted application protection",
            What      = "Blocks software that is not malware but that an enterprise usually does not want: " +
                        "bundleware, aggressive adware, crypto miners, evasion tooling. Audit mode reports " +
                        "without blocking, which is where it often gets parked during a rollout and then " +
                        "forgotten.",
            Intune    = @"Endpoint security > Antivirus > Microsoft Defender Antivirus > Configure detection for potentially unwanted applications",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/PUAProtection",
            Gpo       = GpoAv + " > Configure detection for potentially unwanted applications",
            PolicyKey = DefPol,
            LocalKey  = DefLoc,
            ValueName = "PUAProtection",
            Values    = "0 = off, 1 = block, 2 = audit.",
            Causes    = new[]
            {
                "A deliberate move to audit after a false positive on a tool the business uses - PUA " +
                "verdicts hit remote-access and system-utility software often.",
                PolicyStoppedApplying,
                LocalAdminAction,
            },
        },

        // -- Tamper protection and what it protects -----------------------------

        ["TamperProtectionEnabled"] = new()
        {
            Title     = "Tamper protection",
            What      = "Stops Defender's own settings being changed by anything other than the approved " +
                        "management channels - not by the registry, not by PowerShell, not by Group " +
                        "Policy, not by a local administrator. It is the control that makes every other " +
                        "Defender setting in this list trustworthy.",
            Intune    = @"Endpoint security > Antivirus > Windows Security experience > Tamper Protection",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/TamperProtection",
            Gpo       = "Not settable by Group Policy, by design - that is the point of it.",
            PolicyKey = "",
            LocalKey  = DefLoc + @"\Features",
            ValueName = "TamperProtection",
            Values    = "5 = on, 4 = off or audit, 0 = off.",
            Causes    = new[]
            {
                "Turned off deliberately and temporarily to allow a configuration change, then not " +
                "turned back on. This is the most common cause by a wide margin.",
                "The machine stopped receiving its tamper protection assertion - it was removed from " +
                "Intune or from Defender for Endpoint security settings management, so protection " +
                "fell back to the local state.",
                "Tampering. If tamper protection went off and other Defender settings changed shortly " +
                    "afterwards, treat the pair as one event and work the timeline from the tamper " +
                    "protection change backwards.",
            },
            Attribution = "Dalvoza records what is asserting tamper protection as well as whether it " +
                          "is on. A machine where it is asserted by Intune or by Security Settings " +
                          "Management cannot have it turned off locally; one holding it on locally can.",
        },

        ["DefenderIsPassive"] = new()
        {
            Title     = "Defender passive mode",
            What      = "Defender is installed and updating but has handed real-time blocking to another " +
                        "antivirus product. It still provides EDR telemetry to Defender for Endpoint, and " +
                        "it still scans on demand, but it does not remediate. Passive mode is a supported " +
                        "configuration, not a fault.",
            Intune    = "Not a setting - it follows from another antivirus being registered with the " +
                        "Windows Security Center.",
            Csp       = "",
            Gpo       = "",
            PolicyKey = "",
            LocalKey  = DefLoc,
            ValueName = "PassiveMode",
            Values    = "Reported through AMRunningMode: Normal, Passive, EDR Block Mode, SxS Passive Mode.",
            Causes    = new[]
            {
                "A third-party antivirus was installed or re-registered. Check the install date of any " +
                "non-Microsoft security product against the date here.",
                "The machine was onboarded to Defender for Endpoint with another antivirus already " +
                "present, which is the intended behaviour.",
                "An antivirus was uninstalled badly and left its Security Center registration behind, " +
                "leaving the machine with neither product blocking.",
            },
        },

        ["SmartAppControlState"] = new()
        {
            Title     = "Smart App Control",
            What      = "A consumer-oriented App Control policy that blocks untrusted and unsigned " +
                        "applications using a cloud reputation service. It can only be turned off, never " +
                        "back on, without reinstalling Windows - so a change away from On is permanent for " +
                        "the life of the installation.",
            Intune    = "Not manageable; use App Control for Business instead on managed devices.",
            Csp       = "",
            Gpo       = "",
            PolicyKey = "",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Control\CI\Policy",
            ValueName = "VerifiedAndReputablePolicyState",
            Values    = "0 = off, 1 = enforced, 2 = evaluation.",
            Causes    = new[]
            {
                "A user turned it off in the Windows Security app after it blocked something. This is " +
                "by far the most likely cause and it is irreversible.",
                "Evaluation mode ended and Windows decided the machine's software mix was not " +
                "compatible, turning it off automatically.",
                "An enterprise App Control policy was deployed, which supersedes it.",
            },
        },

        // -- Exclusions: presence is the whole story ----------------------------

        ["ExclusionPathCount"] = ExclusionEntry("path", "Folders and files Defender will not scan.",
            "ExcludedPaths"),

        ["ExclusionExtensionCount"] = ExclusionEntry("extension",
            "File extensions Defender will not scan, wherever they appear on disk.", "ExcludedExtensions"),

        ["ExclusionProcessCount"] = ExclusionEntry("process",
            "Processes whose file activity Defender will not scan - the broadest of the three, " +
            "because it exempts everything the process touches.", "ExcludedProcesses"),

        // -- Defender Exploit Guard ---------------------------------------------

        ["ControlledFolderAccessMode"] = new()
        {
            Title     = "Controlled folder access",
            What      = "Ransomware protection. It stops processes Defender does not trust from writing " +
                        "to protected folders - Documents, Pictures and anything added to the list - and in " +
                        "the disk-modification modes also guards the raw disk sectors that wipers and " +
                        "boot-locker ransomware target.",
            Intune    = @"Endpoint security > Attack surface reduction > Attack Surface Reduction Rules profile > " +
                        "Enable Controlled Folder Access. Also in Settings catalog under Defender.",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/EnableControlledFolderAccess",
            Gpo       = GpoAv + " > Microsoft Defender Exploit Guard > Controlled Folder Access > Configure Controlled folder access",
            PolicyKey = DefPol + Eg + @"\Controlled Folder Access",
            LocalKey  = DefLoc + Eg + @"\Controlled Folder Access",
            ValueName = "EnableControlledFolderAccess",
            Values    = "0 = off, 1 = block, 2 = audit, 3 = block disk modification only, " +
                        "4 = audit disk modification only.",
            Causes    = new[]
            {
                "A line-of-business application was blocked from writing to a protected folder and " +
                "the feature was turned off rather than the application being added to the allowed " +
                "list. This is the usual story, and the fix is " +
                "ControlledFolderAccessAllowedApplications rather than disabling it.",
                PolicyStoppedApplying,
                LocalAdminAction,
                Tampering +
                    " Ransomware disables this specifically, immediately before encrypting. If this " +
                    "went off and nothing else explains it, treat it as urgent rather than as " +
                    "configuration drift.",
            },
            Attribution = "Blocks and audits are logged as events 1123 and 1124 in " +
                          "Microsoft-Windows-Windows Defender/Operational. A burst of 1123 or 1124 " +
                          "shortly before the setting went off tells you it was turned off to make " +
                          "something work, rather than as part of an attack.",
        },

        ["NetworkProtectionMode"] = new()
        {
            Title     = "Network protection",
            What      = "Blocks outbound connections to domains and addresses with bad reputation, at the " +
                        "operating system level rather than in the browser, so it covers every process. It " +
                        "is what enforces web content filtering and custom indicators from Defender for " +
                        "Endpoint.",
            Intune    = @"Endpoint security > Attack surface reduction > Attack Surface Reduction Rules profile > Enable Network Protection",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/EnableNetworkProtection",
            Gpo       = GpoAv + " > Microsoft Defender Exploit Guard > Network Protection > Prevent users and apps from accessing dangerous websites",
            PolicyKey = DefPol + Eg + @"\Network Protection",
            LocalKey  = DefLoc + Eg + @"\Network Protection",
            ValueName = "EnableNetworkProtection",
            Values    = "0 = off, 1 = block, 2 = audit.",
            Causes    = new[]
            {
                "Dropped to audit during a rollout to measure impact, and left there. Check whether " +
                "the value went to 2 rather than 0 - in audit it reports everything and blocks " +
                "nothing, which looks healthy in a dashboard.",
                "A false positive on a legitimate site or an internal service.",
                PolicyStoppedApplying,
                "Web content filtering or custom indicators in Defender for Endpoint stop being " +
                "enforced when this is off, so the portal policy will look applied while nothing is " +
                "happening on the endpoint.",
            },
        },

        ["AsrBlockModeRules"] = new()
        {
            Title     = "Attack surface reduction rules in block mode",
            What      = "ASR rules block specific behaviours attackers rely on - Office spawning child " +
                        "processes, credential theft from LSASS, script-launched executables, and so on. A " +
                        "rule in audit mode reports and does not block, so the count of rules actually in " +
                        "block mode is the number that matters.",
            Intune    = @"Endpoint security > Attack surface reduction > Attack Surface Reduction Rules",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/AttackSurfaceReductionRules",
            Gpo       = GpoAv + " > Microsoft Defender Exploit Guard > Attack Surface Reduction > Configure Attack Surface Reduction rules",
            PolicyKey = DefPol + Eg + @"\ASR\Rules",
            LocalKey  = DefLoc + Eg + @"\ASR\Rules",
            ValueName = "one value per rule GUID",
            NotInRegistry = true,
            Values    = "0 = off, 1 = block, 2 = audit, 6 = warn.",
            Causes    = new[]
            {
                "A rule was moved from block to audit or warn after it broke something. The total " +
                "rule count stays the same, which is why the block-mode count is tracked separately " +
                "- a dashboard counting configured rules sees no change.",
                PolicyStoppedApplying,
                "A second ASR policy was assigned and the two merged, with the more permissive value " +
                "winning for the overlapping rules.",
                "A per-rule exclusion was added, which does not change the mode but does narrow what " +
                "the rule covers - worth checking alongside.",
            },
        },

        // -- Exploit protection -------------------------------------------------

        ["ExploitProtectionDepEnabled"] = new()
        {
            Title     = "Data execution prevention",
            What      = "A system-wide exploit mitigation that marks memory pages as non-executable, " +
                        "defeating the oldest and simplest class of memory corruption exploit. It is on by " +
                        "default and there is very little legitimate reason for it to be off on a modern " +
                        "machine.",
            Intune    = @"Endpoint security > Attack surface reduction > Exploit protection (deployed as an XML configuration)",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/ExploitGuard/ExploitProtectionSettings",
            Gpo       = @"Computer Configuration > Administrative Templates > Windows Components > " +
                        "Microsoft Defender Exploit Guard > Exploit Protection > Use a common set of " +
                        "exploit protection settings",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender ExploitGuard\Exploit Protection",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel",
            ValueName = "ExploitProtectionSettings / MitigationOptions",
            Values    = "System-wide mitigations are held as a packed bitmask, not as a simple on or " +
                        "off; read them with Get-ProcessMitigation -System.",
            Causes    = new[]
            {
                "A legacy application that will not run with the mitigation on, worked around at the " +
                "system level instead of per-process.",
                "An exploit protection XML was deployed that overwrote the system defaults - the XML is " +
                "absolute, not additive, so an incomplete file silently relaxes everything it does not " +
                "mention.",
                @"A boot configuration change (bcdedit /set nx) made outside any policy.",
            },
        },

        // -- Windows Firewall ---------------------------------------------------

        ["FirewallDomainEnabled"] = FirewallEntry("domain", "DomainProfile", "the profile in use when " +
            "the machine can reach a domain controller"),

        ["FirewallPrivateEnabled"] = FirewallEntry("private", "StandardProfile", "the profile for " +
            "networks the user has marked as private - note that Windows calls this the standard " +
            "profile in the registry"),

        ["FirewallPublicEnabled"] = FirewallEntry("public", "PublicProfile", "the profile for " +
            "untrusted networks, and the one that matters most for a laptop away from the office"),

        // -- App Control for Business -------------------------------------------

        ["AppControlPolicyCount"] = new()
        {
            Title     = "App Control policies",
            What      = "App Control for Business, formerly WDAC, decides what code is allowed to run - " +
                        "drivers, applications, scripts and installers. Modern Windows runs several " +
                        "policies at once, each either audit or enforced, and the count here is how many " +
                        "are currently active on the machine. Several are shipped by Windows itself, so " +
                        "the number is rarely zero.",
            Intune    = "Endpoint security > App Control for Business. Older " +
                        "tenants deploy it from Endpoint security > Attack surface reduction > App Control.",
            Csp       = @"./Vendor/MSFT/ApplicationControl/Policies/{PolicyGUID}/Policy",
            Gpo       = @"Computer Configuration > Administrative Templates > System > Device Guard > " +
                        @"Deploy Windows Defender Application Control",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceGuard",
            LocalKey  = @"C:\Windows\System32\CodeIntegrity\CiPolicies\Active (one .cip file per policy)",
            ValueName = "DeployConfigCIPolicy / ConfigCIPolicyFilePath",
            Values    = "The count is an inventory of active policies, not a policy value. There is no " +
                        "registry value that reads 27 or 26.",
            NotInRegistry = true,
            Causes    = new[]
            {
                "An App Control policy was unassigned, superseded or deleted in Intune, or the device " +
                "left the group it was assigned through. This is much the most likely cause, and the " +
                "Intune audit log will show it.",
                "A supplemental policy was removed, or a base policy it depended on was replaced - " +
                "supplementals stop loading when their base goes.",
                "A Windows feature update replaced the inbox policies. The count moving by one " +
                "around a build change is usually this and is not a finding.",
                "A policy was removed deliberately during troubleshooting and not put back.",
                "Tampering is possible but much harder here than for Defender settings, and " +
                "impossible for a policy signed and locked with UEFI.",
            },
            Attribution = "This one is answerable, unusually. Run CiTool -lp (or CiTool -lp -json) to " +
                          "list the active policies with their GUIDs, friendly names and versions, and " +
                          "compare against the list from a machine that is still correct. The " +
                          "CodeIntegrity/Operational log records policy loads. If you never recorded the " +
                          "previous list, the endpoint can tell you what is there now but not what went " +
                          "missing.",
        },

        ["AppControlIsEnabled"] = new()
        {
            Title     = "App Control enforcement",
            What      = "Whether any App Control policy is actually enforcing rather than merely loaded " +
                        "in audit. An audit-only deployment produces a full set of events and blocks " +
                        "nothing, which is the intended first phase of a rollout and also the state a " +
                        "rollout most often gets stuck in.",
            Intune    = "Endpoint security > App Control for Business",
            Csp       = @"./Vendor/MSFT/ApplicationControl/Policies/{PolicyGUID}/Policy",
            Gpo       = @"Computer Configuration > Administrative Templates > System > Device Guard",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceGuard",
            LocalKey  = @"C:\Windows\System32\CodeIntegrity\CiPolicies\Active",
            ValueName = "",
            NotInRegistry = true,
            Values    = "Enforcement mode is held inside the policy file, not in the registry.",
            Causes    = new[]
            {
                "A policy was switched from enforced back to audit to unblock a business application.",
                "A new base policy replaced the enforced one and shipped in audit.",
                "The policy failed to load - check CodeIntegrity/Operational for load errors rather " +
                    "than assuming somebody changed it.",
            },
        },

        // -- Device Guard and everything underneath it --------------------------

        ["VbsEnabled"] = new()
        {
            Title     = "Virtualisation-based security",
            What      = "Uses the hypervisor to isolate parts of Windows from the kernel itself, so that " +
                        "code running with kernel privilege still cannot reach them. It is the foundation " +
                        "for memory integrity and Credential Guard - if VBS is off, neither of those is " +
                        "running whatever they report.",
            Intune    = @"Endpoint security > Account protection, or Settings catalog > Device Guard > " +
                        "Enable Virtualization Based Security",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/DeviceGuard/EnableVirtualizationBasedSecurity",
            Gpo       = @"Computer Configuration > Administrative Templates > System > Device Guard > " +
                        @"Turn On Virtualization Based Security",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceGuard",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard",
            ValueName = "EnableVirtualizationBasedSecurity",
            Values    = "1 = on, 0 = off. Configured and running are different things - Dalvoza " +
                        "reports both, and a machine can be configured for VBS and not running it.",
            Causes    = new[]
            {
                "Virtualisation was disabled in firmware, or the machine was moved to a hypervisor " +
                    "without nested virtualisation. The policy is unchanged and VBS simply cannot " +
                    "start.",
                "A driver that is not HVCI-compatible was installed, which blocks memory integrity " +
                    "from starting and can be reported as VBS being down.",
                "Turned off to recover performance in a virtual desktop estate.",
                PolicyStoppedApplying,
            },
        },

        ["CredentialGuardRunning"] = new()
        {
            Title     = "Credential Guard",
            What      = "Holds domain credential secrets in a VBS-isolated process so that code running " +
                        "as SYSTEM cannot read them. It is what defeats credential dumping from LSASS, " +
                        "and therefore most lateral movement.",
            Intune    = @"Endpoint security > Account protection > Local Security Authority / " +
                        "Credential Guard",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/DeviceGuard/LsaCfgFlags",
            Gpo       = @"Computer Configuration > Administrative Templates > System > Device Guard > " +
                        @"Turn On Virtualization Based Security > Credential Guard Configuration",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceGuard",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
            ValueName = "LsaCfgFlags",
            Values    = "0 = off, 1 = on with UEFI lock, 2 = on without lock. A value of 2 can be " +
                        "turned off remotely; 1 cannot.",
            Causes    = new[]
            {
                "VBS stopped running, which takes Credential Guard with it - check VBS before " +
                    "investigating this as its own change.",
                "An application needing NTLMv1, unconstrained delegation or a legacy credential " +
                    "provider forced it off.",
                PolicyStoppedApplying,
            },
        },

        ["SecureBootEnabled"] = new()
        {
            Title     = "Secure Boot",
            What      = "Firmware verification of the boot chain, so that only code signed by a trusted " +
                        "authority loads before Windows does. Several other controls - VBS, UEFI-locked " +
                        "App Control policies, BitLocker's default protector configuration - assume it " +
                        "is on.",
            Intune    = "Cannot be set remotely; it is a firmware setting. It can be reported on, and " +
                        "made a compliance requirement.",
            Csp       = "",
            Gpo       = "",
            PolicyKey = "",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State",
            ValueName = "UEFISecureBootEnabled",
            Values    = "1 = on, 0 = off.",
            Causes    = new[]
            {
                "Somebody was in the firmware - to install a second operating system, to load an " +
                    "unsigned driver, or to run a hardware diagnostic. It requires physical access " +
                    "or a firmware management tool.",
                "A firmware update reset the settings to defaults.",
                "A vendor tool changed the boot mode. This should be rare enough to be worth a " +
                    "conversation with whoever holds the machine.",
            },
            Attribution = "Not attributable from Windows - the change happens before Windows runs. " +
                          "Check the firmware update history and physical custody of the device.",
        },

        // -- BitLocker ----------------------------------------------------------

        ["BitLockerOsDriveProtected"] = new()
        {
            Title     = "BitLocker on the operating system drive",
            What      = "Full-volume encryption of the system drive, with the key released by the TPM only " +
                        "if the boot chain is unchanged. Protection can be suspended without decrypting, " +
                        "which leaves the volume encrypted but the key sitting in the clear on disk - " +
                        "reporting as unprotected is often this.",
            Intune    = "Endpoint security > Disk encryption > BitLocker",
            Csp       = @"./Device/Vendor/MSFT/BitLocker",
            Gpo       = @"Computer Configuration > Administrative Templates > Windows Components > " +
                        "BitLocker Drive Encryption",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\FVE",
            LocalKey  = "",
            ValueName = "",
            NotInRegistry = true,
            Values    = "Protection status is reported by the volume, not by a registry value; read it " +
                        "with manage-bde -status or Get-BitLockerVolume.",
            Causes    = new[]
            {
                "Protection was suspended for a firmware or TPM update and not resumed. Windows " +
                    "resumes automatically after a set number of reboots, so a machine that stayed " +
                    "suspended usually had the count set high deliberately.",
                "A hardware change - mainboard, TPM, or a firmware setting - invalidated the TPM " +
                    "measurements and the volume went into recovery.",
                "The drive was decrypted deliberately, which is slow and visible and should " +
                    "correspond to a change record.",
                PolicyStoppedApplying,
            },
        },

        ["TpmIsEnabled"] = new()
        {
            Title     = "TPM",
            What      = "The hardware security module that holds BitLocker's keys, attests to the boot " +
                        "state, and backs Windows Hello and device identity. If it goes away, BitLocker, " +
                        "Credential Guard and Azure AD device registration are all affected together.",
            Intune    = "Cannot be set remotely; firmware.",
            Csp       = "",
            Gpo       = "",
            PolicyKey = "",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Services\TPM",
            ValueName = "",
            NotInRegistry = true,
            Values    = "Presence and readiness are reported by the TPM itself; read them with Get-Tpm " +
                        "or tpm.msc rather than from a registry value.",
            Causes    = new[]
            {
                "Disabled or cleared in firmware, which requires physical presence.",
                "A firmware update reset it, or moved it between discrete and firmware TPM.",
                "The machine was migrated to a virtual platform without a virtual TPM.",
            },
        },

        // -- Browser and application controls -----------------------------------

        ["SmartScreenEdgeEnabled"] = new()
        {
            Title     = "Microsoft Defender SmartScreen in Edge",
            What      = "Reputation checking for sites and downloads in the browser, which is the main " +
                        "defence against phishing pages and drive-by downloads. Separate from the " +
                        "SmartScreen that checks applications at launch.",
            Intune    = @"Settings catalog > Microsoft Edge > SmartScreen settings > Configure Microsoft " +
                        "Defender SmartScreen",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Browser/AllowSmartScreen",
            Gpo       = @"Computer Configuration > Administrative Templates > Microsoft Edge > SmartScreen " +
                        "settings > Configure Microsoft Defender SmartScreen",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Edge",
            LocalKey  = "",
            ValueName = "SmartScreenEnabled",
            Values    = "1 = on, 0 = off.",
            Causes    = new[]
            {
                "An Edge policy change, often bundled with an unrelated browser configuration update.",
                "A user turned it off in Edge settings, which is possible whenever the policy is not set.",
                PolicyStoppedApplying,
            },
        },

        ["PowerShellScriptBlockLogging"] = new()
        {
            Title     = "PowerShell script block logging",
            What      = "Records the actual content of every PowerShell script block as it is executed, " +
                        "including code that was decoded or generated at runtime. It is the single most " +
                        "useful piece of endpoint logging for investigating script-based attacks, and it " +
                        "costs nothing until you need it.",
            Intune    = @"Settings catalog > Administrative Templates > Windows Components > Windows " +
                        "PowerShell > Turn on PowerShell Script Block Logging",
            Csp       = "",
            Gpo       = @"Computer Configuration > Administrative Templates > Windows Components > " +
                        "Windows PowerShell > Turn on PowerShell Script Block Logging",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging",
            LocalKey  = "",
            ValueName = "EnableScriptBlockLogging",
            Values    = "1 = on, 0 or absent = off.",
            Causes    = new[]
            {
                "Turned off over log volume. It is noisy on machines that run a lot of automation, " +
                    "and it is the first logging setting sacrificed when a SIEM ingestion bill is " +
                    "being cut.",
                PolicyStoppedApplying,
                "Tampering - it is disabled deliberately by attackers who intend to use PowerShell, " +
                    "and the absence of logs is itself the signal.",
            },
        },

        // -- Remote access and local accounts -----------------------------------

        ["RemoteDesktopEnabled"] = new()
        {
            Title     = "Remote Desktop",
            What      = "Whether the machine accepts incoming RDP sessions. On a workstation this is " +
                        "usually meant to be off; RDP exposed to a network it should not be on is one of " +
                        "the most reliably exploited entry points there is.",
            Intune    = @"Settings catalog > Administrative Templates > Windows Components > Remote " +
                        "Desktop Services > Remote Desktop Session Host > Connections > Allow users to " +
                        "connect remotely by using Remote Desktop Services",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/RemoteDesktopServices/" +
                        "AllowUsersToConnectRemotely",
            Gpo       = @"Computer Configuration > Administrative Templates > Windows Components > Remote " +
                        @"Desktop Services > Remote Desktop Session Host > Connections",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server",
            ValueName = "fDenyTSConnections",
            Values    = "0 = Remote Desktop allowed, 1 = denied. Inverted, like the Defender Disable " +
                        "values.",
            Causes    = new[]
            {
                "Enabled by a support team to work on the machine, and left on.",
                "A remote-support or management agent enabled it during installation.",
                LocalAdminAction,
                "Tampering - enabling RDP is a routine persistence step. Pair this with the local " +
                    "administrator count and with any new local account.",
            },
            Attribution = "Check Security event 4624 with logon type 10 for what connected afterwards, " +
                          "and the Terminal Services LocalSessionManager operational log for session " +
                          "history. Those tell you whether anybody used it.",
        },

        ["RemoteDesktopNlaRequired"] = new()
        {
            Title     = "Network Level Authentication for Remote Desktop",
            What      = "Requires the client to authenticate before a session is created, rather than " +
                        "presenting a desktop and then asking. Without it the service is reachable " +
                        "pre-authentication, which is the precondition for most of the serious RDP " +
                        "vulnerabilities.",
            Intune    = @"Settings catalog > Administrative Templates > Windows Components > Remote " +
                        "Desktop Services > Remote Desktop Session Host > Security > Require user " +
                        "authentication for remote connections by using Network Level Authentication",
            Csp       = "",
            Gpo       = @"Computer Configuration > Administrative Templates > Windows Components > " +
                        "Remote Desktop Services > Remote Desktop Session Host > Security",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp",
            ValueName = "UserAuthentication",
            Values    = "1 = NLA required, 0 = not required.",
            Causes    = new[]
            {
                @"An old or non-Windows RDP client that cannot do NLA, worked around by turning the " +
                    @"requirement off for everybody.",
                "A thin client or out-of-band management appliance with the same limitation.",
                PolicyStoppedApplying,
            },
        },

        ["LocalAdminCount"] = new()
        {
            Title     = "Members of the local Administrators group",
            What      = "Everyone who can change any of the other settings in this list. Growth here is " +
                        "worth attention on its own, because it is both a common consequence of an " +
                        "intrusion and a common piece of quiet drift.",
            Intune    = @"Endpoint security > Account protection > Local user group membership",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/LocalUsersAndGroups/Configure",
            Gpo       = @"Computer Configuration > Preferences > Control Panel Settings > Local Users and " +
                        @"Groups, or Restricted Groups under Security Settings",
            PolicyKey = "",
            LocalKey  = "",
            NotInRegistry = true,
            ValueName = "",
            Values    = "Group membership, not a registry value.",
            Causes    = new[]
            {
                "A support process that adds an engineer for a call and does not remove them.",
                "An application installer that adds a service account.",
                "A policy change to the Local user group membership configuration - note that the " +
                    "Replace action removes existing members and the Add action does not, so this is " +
                    "a common source of surprise in both directions.",
                "An account created by an attacker. Check the creation time of each member against " +
                    "Security events 4720 and 4732.",
            },
            Attribution = "Security event 4732 records an addition to a local group with the account that " +
                          "did it, and 4720 records account creation. Unlike most of this list, that is " +
                          "a direct answer if the log still holds it.",
        },

        // -- Defender for Endpoint onboarding -----------------------------------

        ["IsOnboarded"] = new()
        {
            Title     = "Defender for Endpoint onboarding",
            What      = "Whether the machine is registered with a Defender for Endpoint tenant and " +
                        "sending sensor telemetry. An offboarded machine keeps running Defender antivirus " +
                        "locally, so it can look protected while producing no EDR telemetry at all and " +
                        "appearing nowhere in the portal.",
            Intune    = "Endpoint security > Endpoint detection and response > " +
                        "Microsoft Defender for Endpoint onboarding",
            Csp       = @"./Device/Vendor/MSFT/WindowsAdvancedThreatProtection/Onboarding",
            Gpo       = "Deployed as an onboarding script or package rather than as a policy.",
            PolicyKey = "",
            LocalKey  = @"HKLM\SOFTWARE\Microsoft\Windows Advanced Threat Protection\Status",
            ValueName = "OnboardingState",
            Values    = "1 = onboarded, 0 = not onboarded.",
            Causes    = new[]
            {
                "An offboarding package was applied, deliberately or by inheriting a policy meant for " +
                    "decommissioning. Offboarding packages expire after 30 days, so check the date on " +
                    "the one in use.",
                "The machine was re-imaged and the onboarding step did not run.",
                "The Intune onboarding profile stopped applying.",
                "Tampering - offboarding is a privileged operation but a very effective one for an " +
                    "attacker, because it removes the machine from the portal entirely.",
            },
            Attribution = "SENSE events in Microsoft-Windows-SENSE/Operational record onboarding and " +
                          "offboarding, and the Defender portal keeps the device's onboarding history even " +
                          "after it goes quiet.",
        },

        ["SenseIsRunning"] = new()
        {
            Title     = "The Defender for Endpoint sensor service",
            What      = "The Sense service is the EDR sensor itself. Onboarded but not running is the " +
                        "worst of the states, because the portal shows the device as managed while no " +
                        "telemetry is arriving from it.",
            Intune    = "Not directly settable; follows from onboarding.",
            Csp       = "",
            Gpo       = "",
            PolicyKey = "",
            LocalKey  = @"HKLM\SYSTEM\CurrentControlSet\Services\Sense",
            ValueName = "Start",
            Values    = "2 = automatic, 3 = manual, 4 = disabled.",
            Causes    = new[]
            {
                "The service crashed or failed to start - check the System log and " +
                    "Microsoft-Windows-SENSE/Operational before assuming intent.",
                "The service was set to disabled, which needs administrator rights and has no " +
                    "legitimate explanation on a managed machine.",
                "A licensing or connectivity failure caused the sensor to stop reporting; the service " +
                    "can be running while the device is still inactive in the portal.",
            },
        },

        // -- Updates and device control -----------------------------------------

        ["WindowsUpdateAutoEnabled"] = new()
        {
            Title     = "Automatic Windows updates",
            What      = "Whether the machine installs updates on its own. It is not a security control in " +
                        "itself, but it determines how long a known vulnerability stays exploitable, and " +
                        "it is the usual explanation for a machine that quietly falls behind a baseline.",
            Intune    = "Devices > Update rings for Windows 10 and later",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Update",
            Gpo       = @"Computer Configuration > Administrative Templates > Windows Components > " +
                        @"Windows Update > Configure Automatic Updates",
            PolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
            LocalKey  = "",
            ValueName = "NoAutoUpdate",
            Values    = "1 = automatic updates off, 0 or absent = on.",
            Causes    = new[]
            {
                "A deliberate deferral for a machine that cannot be rebooted.",
                "The update ring stopped applying, or the machine moved between WSUS, ConfigMgr and " +
                    "Windows Update for Business.",
                LocalAdminAction,
            },
        },

        ["DeviceControlEnabled"] = new()
        {
            Title     = "Device control",
            What      = "Controls what removable storage and peripherals may be used, and what may be " +
                        "read from or written to them. It is the control that covers data leaving on a " +
                        "USB stick and malware arriving on one.",
            Intune    = @"Endpoint security > Attack surface reduction > Device control",
            Csp       = @"./Device/Vendor/MSFT/Policy/Config/Defender/DeviceControlEnabled",
            Gpo       = GpoAv + " > Device Control",
            PolicyKey = DefPol + @"\Device Control",
            LocalKey  = DefLoc + @"\Device Control",
            ValueName = "DeviceControlEnabled",
            Values    = "1 = on, 0 = off.",
            Causes    = new[]
            {
                "A business need for a specific device class, met by turning the feature off rather " +
                    "than by writing a rule for it.",
                PolicyStoppedApplying,
                "A conflicting third-party device control product was installed.",
            },
        },
    };
}
