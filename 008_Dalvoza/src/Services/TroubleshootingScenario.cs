namespace Dalvoza.Services;

/// <summary>
/// A symptom-led troubleshooting walk-through of the Knowledge Base's Troubleshooting tab.
/// </summary>
public sealed record TroubleshootingScenario
{
    public string Title { get; init; } = "";
    public string Symptoms { get; init; } = "";
    public string[] PossibleCauses { get; init; } = [];
    public string[] DiagnosticSteps { get; init; } = [];
    public string[] Solutions { get; init; } = [];
}
