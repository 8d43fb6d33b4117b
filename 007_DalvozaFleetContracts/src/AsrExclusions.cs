using System.Globalization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// What can be done to an exclusion request. Cancel retracts the requester's own
/// request; Remove deletes a value that was already approved.
/// </summary>
public static class AsrExclusionActions
{
    public const string Approve = "Approve";
    public const string Deny = "Deny";
    public const string Cancel = "Cancel";
    public const string Remove = "Remove";

    public static IReadOnlyList<string> All { get; } = [Approve, Deny, Cancel, Remove];
}

/// <summary>
/// One request's whereabouts between the portal and the host.
/// </summary>
public static class AsrExclusionStatuses
{
    public const string Requested = "Requested";
    public const string Sent = "Sent";
    public const string Applied = "Applied";
    public const string Failed = "Failed";
    public const string Denied = "Denied";
    public const string Cancelled = "Cancelled";
    public const string Removing = "Removing";
    public const string Removed = "Removed";
    public const string Expired = "Expired";

    public static IReadOnlyList<string> All { get; } =
        [Requested, Sent, Applied, Failed, Denied, Cancelled, Removing, Removed, Expired];
}

/// <summary>
/// Checks a path before it may be asked for as an exclusion. Null means the path
/// is acceptable; anything else says, in words, why it is not.
/// </summary>
public static class AsrExclusionPaths
{
    public const int MaxLength = 260;

    public static string? Validate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "Enter the full path of one file or folder.";

        var trimmed = path.Trim();
        if (trimmed.Length > MaxLength)
            return "The path is too long (" + MaxLength.ToString(CultureInfo.InvariantCulture) + " characters at most).";

        if (trimmed.Any(char.IsControl) || trimmed.IndexOfAny(Forbidden) >= 0)
            return "The path has a character that is not allowed. Wildcards, variables, quotes and separators other than a backslash are refused.";

        // Needs at least drive letter, colon, backslash and one more character, so "C:\" alone and
        // UNC or relative forms fail here before any folder checks run.
        if (trimmed.Length < 4 || !char.IsAsciiLetter(trimmed[0]) || trimmed[1] != ':' || trimmed[2] != '\\')
            return "Use a full local path such as C:\\Tools\\app.exe. Network paths and relative paths are refused.";

        // Trailing backslashes are dropped so "C:\Windows\" and "C:\Windows" compare the same
        // below; "C:\\" collapses to "C:" and is caught as a whole drive.
        var withoutTrailing = trimmed.TrimEnd('\\');
        if (withoutTrailing.Length < 3)
            return "A whole drive cannot be excluded.";

        // Skips the "X:\" prefix; a part ending in a dot or space is refused because Windows trims
        // those, so "Temp." would name the same folder as "Temp".
        var parts = withoutTrailing.Substring(3).Split('\\');
        if (parts.Any(part => part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ')))
            return "The path has an empty, relative or oddly ended part.";

        // Every drive is held to the same folders as the system drive.
        var normalized = "c" + withoutTrailing.ToLowerInvariant().Substring(1);
        // Exact matches only: the top folder itself is refused, while a named application folder
        // beneath it passes on to the next checks.
        if (BlockedExact.Contains(normalized, StringComparer.Ordinal))
            return "That folder is too broad to exclude. Name the file or the application folder inside it.";

        // The appended backslash keeps a sibling such as "c:\windowsapps" from matching
        // "c:\windows", while everything under the tree is refused.
        if (BlockedTree.Any(blocked => normalized.Equals(blocked, StringComparison.Ordinal)
                                       || normalized.StartsWith(blocked + "\\", StringComparison.Ordinal)))
            return "Windows and Microsoft Defender folders cannot be excluded.";

        var last = parts[parts.Length - 1];
        // Only the final part is checked, so "C:\Tools\Temp" is refused but "C:\Temp\app.exe"
        // passes.
        if (BlockedNames.Contains(last.ToLowerInvariant(), StringComparer.Ordinal))
            return "A folder like \"" + last + "\" is writable by anyone and too broad to exclude. Name the exact file or the application folder.";

        // Refuses "C:\Users\name" (two parts) but allows deeper paths inside a profile, subject to
        // the name check above.
        if (parts.Length == 2 && parts[0].Equals("Users", StringComparison.OrdinalIgnoreCase))
            return "A whole user profile cannot be excluded.";

        return null;
    }

    private static readonly string[] BlockedExact =
        ["c:\\users", "c:\\programdata", "c:\\program files", "c:\\program files (x86)", "c:\\windows"];

    private static readonly string[] BlockedTree =
    [
        "c:\\windows",
        "c:\\programdata\\microsoft\\windows defender",
        "c:\\program files\\windows defender",
        "c:\\program files\\windows defender advanced threat protection"
    ];

    private static readonly string[] BlockedNames = ["temp", "tmp", "downloads", "desktop", "appdata", "public"];

    /// <summary>
    /// Slash is refused so only backslash separates parts; percent and dollar stop variables, and
    /// quote, semicolon and comma stop a value being split or quoted into several.
    /// </summary>
    private static readonly char[] Forbidden = ['*', '?', '"', '<', '>', '|', ';', ',', '%', '/', '\'', '`', '$'];
}

/// <summary>
/// What the host will tell Windows is not a threat.
/// </summary>
public sealed class AsrExclusionParameters
{
    /// <summary>
    /// Caps the rule argument, not the path, which AsrExclusionPaths limits to 260.
    /// </summary>
    public const int MaxLength = 900;

    public Guid RequestId { get; init; }

    /// <summary>The rule GUID.</summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// Null means no expiry; NotAfterUtc is a separate, non-nullable bound.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
    public DateTimeOffset NotAfterUtc { get; init; }
    public string Path { get; init; } = string.Empty;
}

/// <summary>
/// What the host reports back once it has tried to apply a request.
/// </summary>
public sealed class AsrExclusionResult
{
    public Guid RequestId { get; init; }

    /// <summary>One of <see cref="AsrExclusionStatuses"/>.</summary>
    public string Status { get; init; } = AsrExclusionStatuses.Failed;

    /// <summary>The host's reason.</summary>
    public string Detail { get; init; } = string.Empty;
}

/// <summary>What a requester sends up.</summary>
public sealed class AsrExclusionRequestInput
{
    /// <summary>
    /// Bounds on Reason length in characters; nothing in this type checks them.
    /// </summary>
    public const int MinReason = 10;
    public const int MaxReason = 500;

    public Guid AgentId { get; init; }
    public required string RuleId { get; init; }
    public required string RuleName { get; init; }

    /// <summary>
    /// Null asks for the deployment's standing default.
    /// </summary>
    public int? Days { get; init; }

    public string Path { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

/// <summary>What an approver answers.</summary>
public sealed class AsrExclusionDecision
{
    public string? Note { get; init; }

    /// <summary><c>Approve</c> or <c>Deny</c>.</summary>
    public string Action { get; init; } = string.Empty;
}

/// <summary>The deployment's exclusion settings, sent with the list.</summary>
public sealed class AsrExclusionSettings
{
    /// <summary>
    /// Upper bounds on DefaultDays and DailyCap; the defaults of 14 and 25 fall within them.
    /// </summary>
    public const int MaxDays = 90;
    public const int MaxDailyCap = 200;

    /// <summary>
    /// When false, a request should carry a day count rather than a forever grant.
    /// </summary>
    public bool AllowPermanent { get; init; }
    public int DefaultDays { get; init; } = 14;
    public int DailyCap { get; init; } = 25;
}

/// <summary>One exclusion request as the portal renders it.</summary>
public sealed class AsrExclusionItem
{
    public Guid RequestId { get; init; }
    public Guid AgentId { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable here, although the request input requires RuleId, so rows without a rule can still
    /// be rendered.
    /// </summary>
    public string? RuleId { get; init; }

    public string? RuleName { get; init; }

    public string Path { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;

    /// <summary>One of <see cref="AsrExclusionStatuses"/>.</summary>
    public string Status { get; init; } = AsrExclusionStatuses.Requested;

    public string RequestedBy { get; init; } = string.Empty;
    public DateTimeOffset RequestedUtc { get; init; }
    public string? DecidedBy { get; init; }
    public DateTimeOffset? DecidedUtc { get; init; }
    public string? DecisionNote { get; init; }

    /// <summary>
    /// Null means the request took the deployment default, or was a forever grant.
    /// </summary>
    public int? Days { get; init; }

    /// <summary>Null on a forever grant.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    public string? Detail { get; init; }

    public bool CanDecide { get; init; }
    public bool CanCancel { get; init; }

    /// <summary>
    /// Whether an approved exception may be revoked.
    /// </summary>
    public bool CanRemove { get; init; }
}

/// <summary>
/// What the queue returns: the rows and the controls' state as one object.
/// </summary>
public sealed class AsrExclusionList
{
    public bool CanRequest { get; init; }
    public bool CanApprove { get; init; }
    public bool CanConfigure { get; init; }

    /// <summary>
    /// How many requests have been approved this UTC day.
    /// </summary>
    public int ApprovedToday { get; init; }

    public IReadOnlyList<AsrExclusionItem> Items { get; init; } = [];

    public AsrExclusionSettings Settings { get; init; } = new();
}
