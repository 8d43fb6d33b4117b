namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A lab validation together with the options for applying it.
/// </summary>
public sealed class LabView
{
    /// <summary>
    /// Required, so a view can never be built without the validation it describes.
    /// </summary>
    public required LabValidation Lab { get; init; }
    /// <summary>
    /// Defaults to options with no devices and no change available.
    /// </summary>
    public LabOptions Options { get; init; } = new();
}
