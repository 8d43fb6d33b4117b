using System.Xml.Linq;

namespace Dalvoza.Intelligence;

/// <summary>
/// Merges generated signer and file-rule references into the matching
/// <c>SigningScenario</c> of a base policy.
///
/// <para>A rule's reference is added to the scenario whose <c>Value</c> matches,
/// and <em>nothing is added to any other scenario</em>. When the base policy has
/// no such scenario, one is created rather than borrowing another.</para>
///
/// <para>The namespace is passed in rather than read from a global, so this is
/// straightforward to test.</para>
/// </summary>
public static class PolicyScenarioMerger
{
    public static void Merge(
        XElement policy, XNamespace siNs, int scenarioValue, string friendlyName,
        string idFallback,
        IEnumerable<string> allowedSignerIds, IEnumerable<string> fileRuleIds,
        IEnumerable<string>? deniedSignerIds = null)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // Each list is trimmed of blank IDs and de-duplicated case-insensitively. For example,
        // "ID_A", "id_a" and " " reduce to one entry, "ID_A".
        var allowed = Clean(allowedSignerIds);
        var denied = Clean(deniedSignerIds);
        var fileRules = Clean(fileRuleIds);

        // Nothing to reference for this scenario, so leave the policy untouched
        // rather than materialising an empty scenario.
        if (allowed.Count == 0 && denied.Count == 0 && fileRules.Count == 0) return;

        // The scenario is looked up or created only after confirming there is something to add, so
        // no empty scenario is ever appended.
        var scenario = EnsureScenario(policy, siNs, scenarioValue, friendlyName, idFallback);
        // ProductSigners is required by the scenario schema and is normally
        // present. Materialise it rather than assuming, so depositing references
        // can never throw on a base policy written another way.
        var productSigners = EnsureChild(scenario, siNs, "ProductSigners");

        if (allowed.Count > 0)
            MergeRefs(productSigners, siNs, "AllowedSigners", "AllowedSigner", "SignerId", allowed);
        if (denied.Count > 0)
            MergeRefs(productSigners, siNs, "DeniedSigners", "DeniedSigner", "SignerId", denied);
        if (fileRules.Count > 0)
            MergeRefs(productSigners, siNs, "FileRulesRef", "FileRuleRef", "RuleID", fileRules);
    }

    static List<string> Clean(IEnumerable<string>? ids) =>
        (ids ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Returns the scenario carrying <paramref name="scenarioValue"/>, creating it
    /// when the base policy does not have one. A missing scenario is never
    /// substituted by a different one.
    /// </summary>
    static XElement EnsureScenario(
        XElement policy, XNamespace siNs, int scenarioValue, string friendlyName, string idFallback)
    {
        var scenarios = EnsureChild(policy, siNs, "SigningScenarios");
        // Value is matched as text against the integer's ToString form, so a stored value such as
        // "012" would not match 12 and a second scenario would be created.
        var scenario = scenarios.Elements(siNs + "SigningScenario")
            .FirstOrDefault(s => (string?)s.Attribute("Value") == scenarioValue.ToString());

        if (scenario == null)
        {
            // The new scenario's ID comes from idFallback as given; this method does not check it
            // against IDs already in the policy.
            scenario = new XElement(siNs + "SigningScenario",
                new XAttribute("Value", scenarioValue),
                new XAttribute("ID", idFallback),
                new XAttribute("FriendlyName", friendlyName),
                new XElement(siNs + "ProductSigners"));
            scenarios.Add(scenario);
        }
        return scenario;
    }

    /// <summary>
    /// Returns the named child element, creating and appending it when absent.
    /// </summary>
    static XElement EnsureChild(XElement parent, XNamespace siNs, string name)
    {
        // Only the first child with that name is used; any later duplicates are left untouched.
        var child = parent.Element(siNs + name);
        if (child == null)
        {
            child = new XElement(siNs + name);
            parent.Add(child);
        }
        return child;
    }

    static void MergeRefs(XElement productSigners, XNamespace siNs,
        string collectionName, string itemName, string idAttribute, IEnumerable<string> ids)
    {
        var collection = EnsureChild(productSigners, siNs, collectionName);
        // IDs already present are seeded case-insensitively, so a merge run twice adds nothing the
        // second time.
        var existing = collection.Elements(siNs + itemName)
            .Select(e => (string?)e.Attribute(idAttribute) ?? "")
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var id in ids)
        {
            // HashSet.Add returns false for an ID already present, which both skips it and stops
            // repeats within the same batch.
            if (!existing.Add(id)) continue;
            collection.Add(new XElement(siNs + itemName, new XAttribute(idAttribute, id)));
        }
    }
}
