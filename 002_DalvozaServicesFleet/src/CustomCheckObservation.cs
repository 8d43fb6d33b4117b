/*
 * Records whether something exists, with optional text, numeric and alternate values defaulting to
 * null.
 */
namespace Dalvoza.Services.Fleet;

internal readonly record struct CustomCheckObservation(
    bool Exists,
    string? Value = null,
    long? Numeric = null,
    string? Alternate = null);
