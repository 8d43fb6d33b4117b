using System.Runtime.InteropServices;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The name and provider of a WFP filter.
/// </summary>
/// <param name="Name">
/// The filter's name, or null when the filter carries none.
/// </param>
/// <param name="ProviderKey">
/// The key of the provider that owns the filter, or null when it is provider-less.
/// </param>
/// <param name="ProviderName">
/// The provider's name, or null when the filter is provider-less or its provider is no longer known.
/// </param>
/// <param name="LookedUpUtc">
/// When the lookup was made.
/// </param>
internal sealed record FilterAnswer(
    string? Name,
    Guid? ProviderKey,
    string? ProviderName,
    DateTimeOffset LookedUpUtc);

/// <summary>
/// The Windows implementation of <see cref="IWfpFilterLookup"/>: a read-only query against the
/// Windows Filtering Platform through its user-mode management API (fwpuclnt.dll).
/// </summary>
/// <remarks>
/// <para>
/// Read-only: it opens a session, asks for one filter by ID, asks for that filter's provider,
/// and closes the session again.
/// </para>
/// <para>
/// The structures are read by fixed offset rather than redefined. The layout read here is
/// FWPM_FILTER0 on x64: key 0..15, displayData 16..31, flags 32, providerKey 40.
/// The layout differs in a 32-bit process, so <see cref="Find"/> declines outright there.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WfpFilterLookup : IWfpFilterLookup
{
    // RPC_C_AUTHN_WINNT
    private const uint RpcCAuthnWinnt = 10;

    public FilterAnswer? Find(ulong id)
    {
        // The offsets below hold for a 64-bit process only.
        if (IntPtr.Size != 8)
            return null;

        // Both start at zero so the finally block can tell which of the two were actually obtained
        // when an early return or exception cuts the sequence short.
        IntPtr engine = IntPtr.Zero, filter = IntPtr.Zero;
        try
        {
            // Passing null as the server name opens a session against the local engine; the null
            // session pointer takes the default session settings.
            if (FwpmEngineOpen0(null, RpcCAuthnWinnt, IntPtr.Zero, IntPtr.Zero, out engine) != 0)
                return null;
            // A non-zero return is a Win32 error code; a filter ID not in the store also lands
            // here and yields no answer rather than an exception.
            if (FwpmFilterGetById0(engine, id, out filter) != 0 || filter == IntPtr.Zero)
                return null;

            // Name at 16: the first pointer of displayData, right after the 16-byte key.
            var name = FirewallInventoryHandler.Resolve(
                Marshal.PtrToStringUni(Marshal.ReadIntPtr(filter, 16)) ?? "");

            // ProviderKey at 40: 16 (key) + 16 (displayData) + 4 (flags) + 4 (padding).
            // Zero when the filter has no provider; that is a normal filter, not a failed lookup.
            var keyPointer = Marshal.ReadIntPtr(filter, 40);
            Guid? key = null;
            string? provider = null;

            if (keyPointer != IntPtr.Zero)
            {
                // The key is copied out of engine memory here, because that memory is freed in the
                // finally block before the answer is used.
                key = Marshal.PtrToStructure<Guid>(keyPointer);
                provider = ProviderName(engine, key.Value);
            }

            // A blank or whitespace-only name is reported as null, so callers see one form for an
            // absent name.
            return new FilterAnswer(string.IsNullOrWhiteSpace(name) ? null : name, key, provider,
                DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
            or SEHException)  // not present, not exported, or the engine refused: no answer, not a crash
        {
            return null;
        }
        finally
        {
            // Freed before the engine closes, in reverse order of acquisition; only memory the
            // engine handed back is passed here.
            if (filter != IntPtr.Zero)
                FwpmFreeMemory0(ref filter);

            if (engine != IntPtr.Zero)
                FwpmEngineClose0(engine);
        }
    }

    /// <summary>
    /// The name of the provider a key names. Provider is FWPM_PROVIDER0 on x64: key 0..15, then
    /// displayData at 16. Null for a key no longer in the store.
    /// </summary>
    private static string? ProviderName(IntPtr engine, Guid key)
    {
        // Each provider lookup allocates its own buffer, which is freed here independently of the
        // filter's buffer.
        IntPtr provider = IntPtr.Zero;

        try
        {
            // A key with no matching provider, such as one removed after the filter was written,
            // returns non-zero and gives a null name while the key itself is still reported.
            if (FwpmProviderGetByKey0(engine, ref key, out provider) != 0 || provider == IntPtr.Zero)
                return null;

            var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(provider, 16));
            return string.IsNullOrWhiteSpace(name) ? null : FirewallInventoryHandler.Resolve(name);
        }
        finally
        {
            if (provider != IntPtr.Zero)
                FwpmFreeMemory0(ref provider);
        }
    }

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineOpen0(string? serverName, uint authnService,
        IntPtr authIdentity, IntPtr session, out IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterGetById0(IntPtr engine, ulong id, out IntPtr filter);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmProviderGetByKey0(IntPtr engine, ref Guid key,
        out IntPtr provider);

    [DllImport("fwpuclnt.dll")]
    private static extern void FwpmFreeMemory0(ref IntPtr memory);
}
