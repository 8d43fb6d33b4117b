using System.Management;
using System.Runtime.InteropServices;

namespace Dalvoza.Services;

/// <summary>
/// Reads MSFT_MpPreference — the authoritative Defender configuration that the legacy
/// Defender_PrefRegistry MOF does not expose (LowThreatsDefaultAction, ASR rules, exclusions...).
///
/// MSFT_MpPreference is meant to be SET via cmdlets, but it is an ordinary WMI class with a
/// static CIM_Key on InstanceID, so instances can be enumerated read-only. Only properties that
/// are actually configured on the box are populated — Defender applies an undocumented built-in
/// default for every other setting even with no GPO/MDM in effect.
/// </summary>
public static class MpPreferenceProvider
{
    private const string DefenderScope = @"root\Microsoft\Windows\Defender";
    private const string PreferenceClass = "MSFT_MpPreference";

    public sealed class Result
    {
        public bool Available { get; set; }
        public string? Error { get; set; }

        /// <summary>Scalar uint8/bool settings keyed by the WMI property name. Missing key = not configured.</summary>
        public Dictionary<string, int> Ints { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int[] AsrActions { get; set; } = Array.Empty<int>();
        public string[] AsrIds { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Returns the requested scalar properties plus the two ASR array properties. Only properties
    /// present and non-null on the instance are returned — an unconfigured setting is absent from
    /// the dictionary, which is how a caller distinguishes "false" from "not set".
    /// </summary>
    public static Result Read(string targetMachine, TimeSpan timeout, params string[] propertyNames)
    {
        var result = new Result();
        try
        {
            var scope = WmiConnection.Connect(targetMachine, DefenderScope, timeout);
            // Forward-only enumeration, so the collection can be walked only once.
            var options = new System.Management.EnumerationOptions { Timeout = timeout, ReturnImmediately = true, Rewindable = false };
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM {PreferenceClass}"), options);
            using var collection = searcher.Get();
            foreach (ManagementObject mo in collection)
            {
                using (mo)
                {
                    foreach (var name in propertyNames)
                    {
                        var raw = TryGet(mo, name);
                        // A missing, null or unconvertible value leaves the key absent, so "not
                        // configured" never reads as 0.
                        if (raw != null && TryCoerceToInt(raw, out var n))
                            result.Ints[name] = n;
                    }

                    if (TryGet(mo, "AttackSurfaceReductionRules_Actions") is Array actions)
                        result.AsrActions = actions.Cast<object>().Select(a => TryCoerceToInt(a, out var n) ? n : 0).ToArray();
                    if (TryGet(mo, "AttackSurfaceReductionRules_Ids") is Array ids)
                        result.AsrIds = ids.Cast<object>().Select(a => a?.ToString() ?? "").Where(s => s.Length > 0).ToArray();
                    result.Available = true;
                    // Only the first instance is read; the break stops enumeration once its values
                    // are copied.
                    break;
                }
            }
            // Reaching here without an exception means the query ran but the class had no
            // instances.
            if (!result.Available)
                result.Error = $"{PreferenceClass} returned no instances.";
        }
        catch (COMException ex)
        {
            result.Error = WmiConnection.DescribeComError(ex);
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    // Indexer on a fresh ManagementObject materializes every property (one round trip, no
    // per-property CIM_ERROR_INVALID_PROPERTY throw).
    private static object? TryGet(ManagementObject mo, string property)
    {
        // Any failure reading the property counts as absent.
        try { return mo[property]; } catch { return null; }
    }

    /// <summary>
    /// uint8/uint16/uint32/boolean all materialize as boxed scalars of different runtime types;
    /// normalize so callers only ever see int.
    /// </summary>
    private static bool TryCoerceToInt(object? value, out int result)
    {
        result = 0;
        switch (value)
        {
            case null: return false;
            case bool b: result = b ? 1 : 0; return true;
            case byte u8: result = u8; return true;
            case sbyte s8: result = s8; return true;
            case short s16: result = s16; return true;
            case ushort u16: result = u16; return true;
            case int s32: result = s32; return true;
            // Values above int.MaxValue wrap to negatives, e.g. 4294967295 becomes -1.
            case uint u32: result = unchecked((int)u32); return true;
            case long s64: result = (int)s64; return true;
            case ulong u64: result = (int)u64; return true;
            // Other types fall back to their text, e.g. "2" gives 2; non-numeric text returns
            // false.
            default: return int.TryParse(value.ToString(), out result);
        }
    }
}
