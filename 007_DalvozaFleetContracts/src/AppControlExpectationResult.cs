namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// How a device's reported state compares to the operator's stated expectation. Carries the live
/// report's value rather than the expected value alone, so a drill-down can say not merely that a
/// policy is absent but what the device reported instead.
/// </summary>
public sealed record AppControlExpectationResult(
    AppControlExpectedPolicy Policy,
    AppControlDeviceFinding Finding,
    string? Actual);
