namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One expected-state piece within a custom check: still a Kind/Target/Condition
/// comparison, nested under a check's Also list. A part can't set the check's Match / Also.
/// </summary>
public sealed record CustomCheckPart
{
    public CustomCheckKind Kind { get; init; }
    public required string Target { get; init; }
    public string? ValueName { get; init; }
    public CustomCheckCondition Condition { get; init; }
    public string? Expected { get; init; }
}

/// <summary>
/// A user-defined compliance check: compare one observable fact on the device to an
/// expectation.
/// <para>
/// Also adds extra expected-state pieces to the same check, each its own Kind / Target /
/// Condition comparison, combining with Match (All / Any).
/// </para>
/// </summary>
public sealed record CustomCheckDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public CustomCheckKind Kind { get; init; }
    public required string Target { get; init; }
    /// <summary>Registry value name; only meaningful when Kind is Registry.</summary>
    public string? ValueName { get; init; }
    public CustomCheckCondition Condition { get; init; }
    /// <summary>Expected value; only meaningful for Matches / NotMatches.</summary>
    public string? Expected { get; init; }
    /// <summary>
    /// How Also combines with the primary check: All - the device must satisfy every
    /// part; Any - it need only satisfy one. Omitted from the wire form when left at
    /// its default.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public CustomCheckMatch Match { get; init; }
    /// <summary>
    /// Additional expected-state pieces beyond the primary Kind/Target/Condition/
    /// Expected fields, combined with the primary per Match. Omitted from the wire
    /// form when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CustomCheckPart>? Also { get; init; }

    /// <summary>
    /// This check, expanded into the flat list of single Kind/Target/Condition/Expected
    /// pieces: this primary first, then each Also entry in order.
    /// </summary>
    public IReadOnlyList<CustomCheckDefinition> Parts()
    {
        // A null or empty Also yields a one-element list holding this same instance, unchanged, so
        // its Match value is kept as set.
        if (Also is not { Count: > 0 } also)
        {
            return [this];
        }

        // Each flattened piece has Match reset to All and Also cleared, so calling Parts on a
        // piece returns just that piece and never nests further.
        var parts = new List<CustomCheckDefinition> { this with { Match = CustomCheckMatch.All, Also = null } };
        // Each Also part takes its comparison fields from the part but keeps Id and Name from this
        // check, so every piece still reports under the parent check.
        parts.AddRange(also.Select(p => this with
        {
            Kind = p.Kind,
            Target = p.Target,
            ValueName = p.ValueName,
            Condition = p.Condition,
            Expected = p.Expected,
            Match = CustomCheckMatch.All,
            Also = null
        }));
        // Output order is fixed: the primary first, then Also in list order. With two Also entries
        // the result has three pieces.
        return parts;
    }
}

public sealed record CustomCheckSet
{
    /// <summary>
    /// Defaults to an empty array, not null, so a set that has no Checks can be enumerated
    /// directly.
    /// </summary>
    public IReadOnlyList<CustomCheckDefinition> Checks { get; init; } = Array.Empty<CustomCheckDefinition>();
}
