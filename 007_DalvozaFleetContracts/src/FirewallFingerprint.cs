/*
 * Builds a canonical SHA-256 fingerprint of a rule's filter fields, so rules that differ only in
 * case, wildcard spelling or list order hash the same. Of runs each scalar field through Norm and
 * each comma list through List, joins them behind the "hwfw1" tag and hashes the UTF-8 text to
 * lowercase hex. The wildcard tests and Describe stand apart from that path.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A versioned fingerprint of a rule's security-relevant configuration.
/// </summary>
public static class FirewallFingerprint
{
    /// <summary>Computes the SHA-256 fingerprint of a correlated rule.</summary>
    public static string Of(FirewallRuleInfo rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Field order is part of the hash, so reordering, adding or removing a part changes every
        // fingerprint.
        var parts = new[]
        {
            "hwfw1",
            Norm(rule.Direction), Norm(rule.Action), Norm(rule.Protocol),
            List(rule.LocalPorts), List(rule.RemotePorts),
            List(rule.LocalAddresses), List(rule.RemoteAddresses),
            Norm(rule.Application), Norm(rule.Service), Norm(rule.PackageId),
            List(rule.Profiles), List(rule.InterfaceTypes),
            rule.EdgeTraversal ? "edge" : "noedge", Norm(rule.Security)
        };
        var joined = string.Join('|', parts);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string Norm(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "*";
        }

        var trimmed = value.Trim().ToLowerInvariant();
        // Null, blank, "*" and "Any" in any case all collapse to "*", so "  ANY " and null give
        // the same part.
        return trimmed == "any" || trimmed == "*" ? "*" : trimmed;
    }

    private static string List(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "*";
        }

        // Example: " 443,80,any,80" yields 443, 80, 80, then drops any, removes the duplicate and
        // sorts ordinally to "443,80".
        var items = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(i => i.ToLowerInvariant())
            .Where(i => i != "any" && i != "*")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(i => i, StringComparer.Ordinal)
            .ToList();
        // A list holding only wildcards becomes "*", the same as an empty field.
        return items.Count == 0 ? "*" : string.Join(',', items);
    }

    /// <summary>True if a comma-separated address list is empty or names an "any" endpoint.</summary>
    public static bool IsAnyAddress(string value)
    {
        return string.IsNullOrWhiteSpace(value)
               || value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Any(a => a.Equals("Any", StringComparison.OrdinalIgnoreCase) || a == "*"
                             || a == "0.0.0.0/0" || a == "::/0"
                             || a.Equals("0.0.0.0-255.255.255.255", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True if a port filter names every port.</summary>
    public static bool IsAnyPort(string value)
    {
        // Only a whole-value wildcard matches; "80,Any" is not split and returns false.
        return string.IsNullOrWhiteSpace(value) || value.Trim().Equals("Any", StringComparison.OrdinalIgnoreCase)
               || value.Trim() == "*";
    }

    /// <summary>Returns a short human label for the correlated rule type.</summary>
    public static string Describe(FirewallRuleInfo rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The comparison is case-sensitive, so any direction other than exactly "Inbound" labels
        // by remote ports, e.g. "TCP port 443".
        var port = rule.Direction == "Inbound" ? rule.LocalPorts : rule.RemotePorts;
        var portLabel = IsAnyPort(port) ? "any port" : $"port {port}";
        return string.Create(CultureInfo.InvariantCulture, $"{rule.Protocol} {portLabel}");
    }
}
