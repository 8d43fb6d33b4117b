using System.Runtime.InteropServices;
using System.Text;

namespace Dalvoza.Services;

/// <summary>
/// Turns Windows indirect strings (MUI references such as "@FirewallAPI.dll,-28502") into their
/// display text. Anything that is not an indirect string, or cannot be resolved, comes back as it
/// was given.
/// </summary>
public static class MuiStringResolver
{
    public static string ResolveOrOriginal(string? value)
    {
        if (string.IsNullOrEmpty(value) || value[0] != '@') return value ?? "";
        try
        {
            var buffer = new StringBuilder(1024);
            return SHLoadIndirectString(value, buffer, buffer.Capacity, IntPtr.Zero) == 0 && buffer.Length > 0
                ? buffer.ToString()
                : value;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Not on Windows: nothing can resolve it.
            return value;
        }
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHLoadIndirectString(string source, StringBuilder output, int outputLength, IntPtr reserved);
}
