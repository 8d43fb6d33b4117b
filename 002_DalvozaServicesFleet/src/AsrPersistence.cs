/*
 * Interfaces for reading, setting and removing ASR rule actions by rule id, and for listing,
 * adding and removing exclusion paths.
 */
using System.Collections.Generic;

namespace Dalvoza.Services.Fleet;

internal interface IAsrRuleStore
{
    /// <summary>
    /// The nullable result lets a lookup report a rule with no stored action.
    /// </summary>
    int? Read(string ruleId);
    void Set(string ruleId, int action);
    void Remove(string ruleId);
}

internal interface IAsrExclusionStore
{
    IReadOnlyList<string> Read();
    void Add(string path);
    void Remove(string path);
}
