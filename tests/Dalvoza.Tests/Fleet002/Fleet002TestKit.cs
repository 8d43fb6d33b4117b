using Dalvoza.Fleet.Agent;
using Dalvoza.Services.Fleet;

namespace Dalvoza.Tests.Fleet002;

/// <summary>Defender's ASR rules as a dictionary; HeldByPolicy makes writes not stay, as a policy would.</summary>
internal sealed class MemoryRuleStore : IAsrRuleStore
{
    public Dictionary<string, int> Rules { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool HeldByPolicy { get; set; }

    public int? Read(string ruleId) => Rules.TryGetValue(ruleId, out var action) ? action : null;

    public void Set(string ruleId, int action)
    {
        if (!HeldByPolicy) Rules[ruleId] = action;
    }

    public void Remove(string ruleId)
    {
        if (!HeldByPolicy) Rules.Remove(ruleId);
    }
}

/// <summary>Defender's ASR exclusions as a list; HeldByPolicy makes writes not stay.</summary>
internal sealed class MemoryExclusionStore : IAsrExclusionStore
{
    public List<string> Paths { get; } = [];
    public bool HeldByPolicy { get; set; }
    public bool AddThrows { get; set; }

    public IReadOnlyList<string> Read() => Paths.ToList();

    public void Add(string path)
    {
        if (AddThrows) throw new System.Runtime.InteropServices.COMException("Defender refused the change.");
        if (!HeldByPolicy) Paths.Add(path);
    }

    public void Remove(string path)
    {
        if (!HeldByPolicy) Paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Policy values from a dictionary, read the way the registry reader reads them.</summary>
internal sealed class MemoryPolicy(Dictionary<string, object> values) : IFleetPolicyReader
{
    public string? GetString(string name) => values.TryGetValue(name, out var v) && v is string s ? s : null;
    public bool? GetBoolean(string name) => values.TryGetValue(name, out var v) && v is int i ? i != 0 : null;
    public int? GetInt32(string name) => values.TryGetValue(name, out var v) && v is int i ? i : null;
}
