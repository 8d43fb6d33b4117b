using System;
using System.Linq;

namespace Dalvoza.Services;

/// <summary>
/// Result of a remote reachability check. One row per check, so the detail view can say
/// exactly which layer is broken.
/// </summary>
public sealed record RemoteCheckResult(string Name, bool Ok, string Detail, bool Critical = false);

public sealed class RemoteConnectivityReport
{
    public string Host { get; init; } = "";
    public System.Collections.Generic.List<RemoteCheckResult> Checks { get; } = new();

    /// <summary>
    /// Only a failed check marked Critical counts here. Non-critical failures show as WARN and
    /// never set this.
    /// </summary>
    public bool CriticalFailure => Checks.Any(c => c.Critical && !c.Ok);
    public bool AllOk => Checks.All(c => c.Ok);
    public string Summary
    {
        get
        {
            if (Checks.Count == 0)
                return "No checks ran.";
            if (AllOk)
                return $"{Host}: all {Checks.Count} checks passed.";
            var failed = Checks.Where(c => !c.Ok).Select(c => c.Name).ToList();
            // Example: 5 checks with 2 failing gives "host: 3/5 passed. Failed: a, b".
            return $"{Host}: {Checks.Count - failed.Count}/{Checks.Count} passed. Failed: {string.Join(", ", failed)}";
        }
    }
    /// <summary>
    /// Names are left-padded to 22 characters so the detail text lines up in columns.
    /// </summary>
    public string Detail => string.Join(
        Environment.NewLine,
        Checks.Select(c => $"{(c.Ok ? "PASS" : c.Critical ? "FAIL" : "WARN")}  {c.Name,-22} {c.Detail}"));
}
