namespace Dalvoza.Services;

using System.Globalization;
using Dalvoza.Fleet.Agent;

/// <summary>
/// The agent's registry policy reads: one <see cref="PolicyKey"/> opened for the reader's life,
/// each value read from the neutral key first and the legacy key second. A value of the wrong
/// type, or one that does not parse, reads as not set. Never throws.
/// </summary>
public sealed class DalvozaFleetPolicyReader : IFleetPolicyReader, IDisposable
{
    private readonly PolicyKey _key = PolicyKey.Open();

    /// <summary>A REG_SZ value, trimmed; whitespace only counts as not set.</summary>
    public string? GetString(string name) =>
        _key.GetValue(name) is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>A REG_DWORD, true for any nonzero value, or a numeric REG_SZ read the same way.</summary>
    public bool? GetBoolean(string name) => _key.GetValue(name) switch
    {
        int i => i != 0,
        string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n != 0,
        _ => null
    };

    /// <summary>A REG_DWORD, or a REG_SZ holding a whole number.</summary>
    public int? GetInt32(string name) => _key.GetValue(name) switch
    {
        int i => i,
        string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => null
    };

    public void Dispose() => _key.Dispose();
}
