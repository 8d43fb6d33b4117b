using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Filter set for firewall-attempt queries and exports. All properties are nullable
/// — a null means "unfiltered on that dimension". Carrying the filter as a record
/// lets callers build a stable query string from a single value.
/// </summary>
public sealed record FirewallFilter
{
    /// <summary>Hard ceiling on Take.</summary>
    public const int MaxTake = 200;

    /// <summary>Longest search window, in days.</summary>
    public const int MaxDays = 90;

    /// <summary>Lower bound (inclusive).</summary>
    public DateTimeOffset? From { get; init; }

    /// <summary>Upper bound (inclusive).</summary>
    public DateTimeOffset? To { get; init; }

    /// <summary>Exact-match agent id. Null matches every agent the caller is allowed to see.</summary>
    public Guid? AgentId { get; init; }

    /// <summary>"allow" or "block".</summary>
    public string? Action { get; init; }

    /// <summary>"inbound" or "outbound".</summary>
    public string? Direction { get; init; }

    /// <summary>Caller-defined "scope" tag the UI uses for the Inbound / Outbound / Traffic tabs.</summary>
    public string? Scope { get; init; }

    /// <summary>Application name to filter by, e.g. <c>msedge.exe</c>.</summary>
    public string? Application { get; init; }

    /// <summary>Destination or local port.</summary>
    public int? Port { get; init; }

    /// <summary>Country name or ISO 3166-1 alpha-2 code, e.g. <c>United States</c> or <c>US</c>.</summary>
    public string? Country { get; init; }

    /// <summary>Firewall-profile group such as <c>Public</c>, <c>Private</c>, <c>Domain</c>, and <c>EdgeTraversal</c>.</summary>
    public string? Group { get; init; }

    /// <summary>Network classification such as <c>Public</c>, <c>Private</c>, <c>Domain</c>, <c>Loopback</c>, and <c>Ipv4</c>.</summary>
    public string? Network { get; init; }

    /// <summary>Protocol substring, such as <c>TCP</c>, <c>UDP</c>, <c>ICMP</c>, or <c>ICMPv6</c>.</summary>
    public string? Protocol { get; init; }

    /// <summary>Local port. Null and <see cref="Port"/> together allow the UI to focus either end of a connection.</summary>
    public int? LocalPort { get; init; }

    /// <summary>Remote port. Overlaps <see cref="Port"/> when a caller wants to call it explicitly.</summary>
    public int? RemotePort { get; init; }

    /// <summary>Rule-name substring, e.g. <c>OpenSSH</c> or <c>Core Networking</c>.</summary>
    public string? Rule { get; init; }

    /// <summary>Firewall profile substring such as <c>Public profile listener</c>.</summary>
    public string? Profile { get; init; }

    /// <summary>Autonomous-system filter. Accepts <c>15169</c> or <c>AS15169</c>.</summary>
    public string? Asn { get; init; }

    /// <summary>IP substring, independent of whether it is local or remote.</summary>
    public string? Ip { get; init; }

    /// <summary>Finding-type substring, such as <c>fleet.firewall.drop-spike</c> or <c>listener</c>.</summary>
    public string? FindingType { get; init; }

    /// <summary>Finding severity such as <c>critical</c>, <c>high</c>, <c>medium</c>, <c>low</c>, or <c>info</c>.</summary>
    public string? Severity { get; init; }

    /// <summary>True keeps only new first-seen findings. False includes ongoing repeats.</summary>
    public bool NewOnly { get; init; }

    /// <summary>Attribution substring for the normalized process/service fields.</summary>
    public string? Attribution { get; init; }

    /// <summary>Origin substring, such as <c>Windows Security</c>, <c>Windows Firewall</c>, <c>OS inventory</c>, or <c>auditd</c>.</summary>
    public string? Source { get; init; }

    /// <summary>Preset analysis lens, such as <c>all</c>, <c>exposure</c>, <c>volume</c>, or <c>attribution</c>.</summary>
    public string? Lens { get; init; }

    /// <summary>Optional deep-dive focus within a lens, such as <c>browser-flood</c>.</summary>
    public string? Focus { get; init; }

    /// <summary>Free-text search.</summary>
    public string? Search { get; init; }

    /// <summary>Ordered result option.</summary>
    public string? Sort { get; init; }

    /// <summary>Pagination offset. Zero-based.</summary>
    public int Skip { get; init; }

    /// <summary>Page-size limit. Defaults to 50.</summary>
    public int Take { get; init; } = 50;

    /// <summary>
    /// Build the compact query-string form of the filter. Blank values are left out,
    /// values are trimmed and URL-encoded, and Skip/Take only appear when they differ
    /// from their defaults.
    /// </summary>
    public string ToQueryString()
    {
        // The pair order below is the order in which the keys appear in the output.
        var parts = new List<string>();
        // Both bounds are converted to UTC and written in the round-trip "O" format. Two offsets
        // for the same instant therefore give the same text, e.g. 2024-01-01T02:00+02:00 becomes
        // "2024-01-01T00:00:00.0000000Z". The invariant culture keeps the digits and separators
        // independent of the server locale.
        Add("from", From?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        Add("to", To?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        // The "D" format gives the hyphenated 36-character form without braces.
        Add("agent", AgentId?.ToString("D"));
        Add("action", Action);
        Add("direction", Direction);
        Add("scope", Scope);
        Add("app", Application);
        // The invariant culture keeps number formatting independent of the current culture, so the
        // query string is the same on every machine.
        Add("port", Port?.ToString(CultureInfo.InvariantCulture));
        Add("country", Country);
        Add("group", Group);
        Add("network", Network);
        Add("protocol", Protocol);
        Add("lport", LocalPort?.ToString(CultureInfo.InvariantCulture));
        Add("rport", RemotePort?.ToString(CultureInfo.InvariantCulture));
        Add("rule", Rule);
        Add("profile", Profile);
        Add("asn", Asn);
        Add("ip", Ip);
        Add("type", FindingType);
        Add("severity", Severity);
        Add("attribution", Attribution);
        Add("source", Source);
        Add("lens", Lens);
        Add("focus", Focus);
        Add("q", Search);
        Add("sort", Sort);
        // NewOnly is a plain bool, so only true is emitted. False is the default and leaves the
        // key out.
        if (NewOnly) parts.Add("new=true");

        // Only a positive offset is written. Zero and negative values both leave the key out.
        if (Skip > 0) parts.Add($"skip={Skip.ToString(CultureInfo.InvariantCulture)}");
        // The value 50 must match the Take initializer. Any other value is written as it stands,
        // including values above MaxTake, zero or negatives.
        if (Take != 50) parts.Add($"take={Take.ToString(CultureInfo.InvariantCulture)}");

        // Keys appear in a fixed order, so equal filters always produce identical strings. The
        // result carries no leading '?', and it is the empty string when nothing is set.
        return string.Join('&', parts);

        void Add(string key, string? value)
        {
            // Null, empty and whitespace-only values all count as unset and produce no key,
            // matching the null-means-unfiltered rule on the record.
            if (string.IsNullOrWhiteSpace(value))
                return;

            // Trimming happens before escaping, so " US " and "US" produce the same pair,
            // "country=US". Uri.EscapeDataString percent-encodes '&', '=', spaces and non-ASCII,
            // so a value such as "Core Networking" becomes "Core%20Networking" and cannot split
            // the string into extra pairs.
            parts.Add($"{key}={Uri.EscapeDataString(value.Trim())}");
        }
    }
}
