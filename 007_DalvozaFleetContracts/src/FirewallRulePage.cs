namespace Dalvoza.Fleet.Contracts;

// One page of fleet-wide firewall rules.
public sealed record FirewallRulePage
{
    // Never null: an empty list means an empty page.
    public IReadOnlyList<FirewallRuleRow> Items { get; init; } = [];

    // Every rule matching the request, not just what
    // this page returned, so the UI can say
    // "Showing {n} of {m}".
    public int Total { get; init; }

    /// <summary>
    /// The device count behind this page's totals.
    /// </summary>
    public int DevicesReporting { get; init; }

    // At least one device's report was cut short.
    public bool SomeDevicesTruncated { get; init; }
}
