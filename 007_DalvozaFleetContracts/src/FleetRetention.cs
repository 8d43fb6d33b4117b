namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One editable row on the Audit Retention page. <see cref="Changed"/>
/// marks rows whose value differs from the built-in default.
/// </summary>
public sealed record FleetRetentionItem(string Name, string Keeps, int Days,
    string Setting, bool Fixed)
{
    /// <summary>Settings key; "" for the Fixed groups policies.</summary>
    public string Key { get; init; } = "";

    /// <summary>Allowed range of <see cref="Days"/>.</summary>
    public int Min { get; init; }
    /// <summary>
    /// Max pairs with Min. Nothing in this record checks that Days lies between them, so the
    /// producer of the row must keep them consistent.
    /// </summary>
    public int Max { get; init; }

    /// <summary>Built-in default, shown under the input.</summary>
    public int Default { get; init; }

    /// <summary>
    /// Changed is set by whoever builds the row, not computed from Days and Default, so it can
    /// disagree with them if the producer does.
    /// </summary>
    public bool Changed { get; init; }
}

/// <summary>GET FleetRetention.</summary>
public sealed class FleetRetentionView
{
    public List<FleetRetentionItem> Items { get; set; } = [];
}

/// <summary>One editable value; <c>Days = null</c> clears the value.</summary>
public sealed class FleetRetentionChange
{
    public string Key { get; set; } = "";
    public int? Days { get; set; }
}

/// <summary>POST FleetRetention/Save body.</summary>
public sealed class FleetRetentionSave
{
    /// <summary>
    /// This defaults to an empty list, so a body without changes yields no changes rather than
    /// null.
    /// </summary>
    public List<FleetRetentionChange> Changes { get; set; } = [];
}
