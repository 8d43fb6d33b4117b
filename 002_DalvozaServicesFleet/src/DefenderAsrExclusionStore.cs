namespace Dalvoza.Services.Fleet;

using System.Management;

/// <summary>
/// Windows Defender's attack surface reduction exclusions over CIM, read, added and removed one
/// path at a time through the `MSFT_MpPreference` class, as <see cref="DefenderAsrRuleStore"/>
/// does for the rules.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DefenderAsrExclusionStore : IAsrExclusionStore
{
    private const string Scope = @"root\Microsoft\Windows\Defender";
    private const string Exclusions = "AttackSurfaceReductionOnlyExclusions";

    public IReadOnlyList<string> Read()
    {
        var paths = new List<string>();
        using var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM MSFT_MpPreference");
        foreach (var preference in searcher.Get().Cast<ManagementObject>())
        {
            using (preference)
            {
                // No exclusions at all comes back as null rather than an empty array.
                paths.AddRange((preference[Exclusions] as string[] ?? []).Where(p => !string.IsNullOrWhiteSpace(p)));
            }
        }

        return paths;
    }

    public void Add(string path) => Invoke("Add", path);

    public void Remove(string path) => Invoke("Remove", path);

    private static void Invoke(string method, string path)
    {
        using var preference = new ManagementClass(Scope, "MSFT_MpPreference", null);
        using var parameters = preference.GetMethodParameters(method);
        parameters[Exclusions] = new[] { path };
        // The result object is not read, only disposed; the engine reads the list back instead.
        using var _ = preference.InvokeMethod(method, parameters, null);
    }
}
