/*
 * Loads Windows firewall rules, or takes rules already loaded, filters and groups them by the
 * store that controls them, and turns a chosen set into Microsoft Graph settings-catalog policy
 * JSON that can be written to disk. GetRulesGroupedBySource feeds GroupRules, which returns source
 * groups for display and selection. ConvertToIntunePayloads makes every DisplayName unique, splits
 * the rules into batches and, for each batch, runs EnsureUniqueNamesInBatch before
 * BuildSettingsCatalogPayload. That builder calls BuildRuleChildren and the Create* helpers, and
 * ExportToJsonFiles then writes the results. The only instance state is the rule service, and the
 * conversion writes new DisplayName values back into the caller's FirewallRule objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Dalvoza.Models;

namespace Dalvoza.Services
{
    /// <summary>
    /// Holds no state between calls except the rule service, and every payload helper is static.
    /// </summary>
    public sealed class FirewallMigrationService
    {
        /// <summary>
        /// Used only by the overload that queries the firewall; the pre-loaded overload never
        /// touches it.
        /// </summary>
        private readonly FirewallRuleService _ruleService = new FirewallRuleService();

        /// <summary>
        /// Gets rules grouped by PolicyStoreSourceType for migration from Local to GroupPolicy.
        /// Returns groups ordered so GroupPolicy sources appear first.
        /// </summary>
        public List<FirewallRuleSourceGroup> GetRulesGroupedBySource(
            string targetMachine = null,
            bool includeLocalRules = true,
            bool includeDisabledRules = false,
            string sourceFilter = "All",
            CancellationToken ct = default)
        {
            // Fetches the full rule set first, so all filtering, grouping and sorting happens in
            // memory in GroupRules.
            var allRules = _ruleService.GetRules(targetMachine, ct, null);
            return GroupRules(allRules, includeLocalRules, includeDisabledRules, sourceFilter);
        }

        /// <summary>
        /// Groups pre-loaded rules by source type. Avoids re-querying the firewall.
        /// </summary>
        public List<FirewallRuleSourceGroup> GetRulesGroupedBySource(
            IEnumerable<FirewallRule> preLoadedRules,
            bool includeLocalRules = true,
            bool includeDisabledRules = false,
            string sourceFilter = "All")
        {
            // Materialises the sequence so it is enumerated only once, whatever lazy source the
            // caller passes.
            var allRules = preLoadedRules.ToList();
            return GroupRules(allRules, includeLocalRules, includeDisabledRules, sourceFilter);
        }

        /// <summary>
        /// Applies one filter pass and then groups and sorts in three steps.
        /// </summary>
        private List<FirewallRuleSourceGroup> GroupRules(
            List<FirewallRule> allRules,
            bool includeLocalRules,
            bool includeDisabledRules,
            string sourceFilter)
        {
            // Each group's SourceType comes from classifying the first member's raw type, and each
            // rule is wrapped in a MigrationFirewallRule. The ordering puts groups classified
            // GroupPolicy first, then Local, then all others, each tier sorted by SourceName.
            var grouped = allRules
                .Where(r =>
                {
                    // The disabled check runs before any source test, so a specific sourceFilter
                    // still cannot bring back disabled rules unless includeDisabledRules is set.
                    if (!includeDisabledRules && !r.Enabled)
                        return false;

                    // A null or empty store type counts as Local for filtering only; the grouping
                    // key below applies its own defaulting.
                    var effectiveSource = r.PolicyStoreSourceType;
                    if (string.IsNullOrEmpty(effectiveSource))
                        effectiveSource = "Local";

                    // If a specific source is selected, ONLY show that source (ignore local/include flags)
                    if (!sourceFilter.Equals("All", StringComparison.OrdinalIgnoreCase))
                    {
                        // Compares against the raw store type, not the classified one. For
                        // example, a filter of "GroupPolicy" keeps "GroupPolicy" rules but not
                        // "HostFirewallGroupPolicy" ones, and "Local" also matches blank types
                        // through the default above.
                        if (!effectiveSource.Equals(sourceFilter, StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                    else
                    {
                        // Only apply local filter when viewing "All" sources
                        var isLocalSource = effectiveSource.Equals("Local", StringComparison.OrdinalIgnoreCase) ||
                                            effectiveSource.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                                            effectiveSource.Equals("Hardcoded", StringComparison.OrdinalIgnoreCase) ||
                                            effectiveSource.Equals("HostFirewallLocal", StringComparison.OrdinalIgnoreCase);

                        // Drops the four local-style store types only when viewing "All" with
                        // includeLocalRules off; any other type passes.
                        if (!includeLocalRules && isLocalSource)
                            return false;
                    }

                    return true;
                })
                .GroupBy(r =>
                {
                    // Group by the controlling store AND source so GPOs from different
                    // Domains (or overlapping GUIDs containing the same rule) are kept separate.
                    var type = r.PolicyStoreSourceType;
                    // Blank and exactly "Unknown" types share the "Local" key. This comparison is
                    // case-sensitive, unlike the filter above.
                    if (string.IsNullOrWhiteSpace(type) || type == "Unknown")
                    {
                        type = "Local";
                    }

                    if (type.Equals("GroupPolicy", StringComparison.OrdinalIgnoreCase) || type.Equals("HostFirewallGroupPolicy", StringComparison.OrdinalIgnoreCase))
                    {
                        // GPO-controlled rules are keyed by their PolicyStoreSource, so each
                        // distinct source becomes its own group. Rules with no source all fall
                        // into one shared "GroupPolicy" group.
                        var gpoSource = r.PolicyStoreSource;
                        if (!string.IsNullOrWhiteSpace(gpoSource))
                        {
                            return gpoSource;
                        }
                        return "GroupPolicy";
                    }

                    if (type.Equals("MDM", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same split as for GPOs: each MDM source gets its own group, with "MDM"
                        // as the shared key when the source is blank.
                        var mdmSource = r.PolicyStoreSource;
                        if (!string.IsNullOrWhiteSpace(mdmSource))
                        {
                            return mdmSource;
                        }
                        return "MDM";
                    }

                    // Other types such as "Hardcoded" keep their raw type as the key, so they form
                    // a group separate from "Local" even though both classify as Local.
                    return type;
                })
                .Select(g => new FirewallRuleSourceGroup
                {
                    SourceName = g.Key,
                    SourceType = ClassifySourceType(g.First().PolicyStoreSourceType),
                    Rules = g.Select(r => new MigrationFirewallRule(r)).ToList()
                })
                .OrderByDescending(g => g.SourceType == "GroupPolicy")
                .ThenByDescending(g => g.SourceType == "Local")
                .ThenBy(g => g.SourceName)
                .ToList();

            // The returned list is built fresh on each call; the rules inside are wrappers, not
            // the caller's objects.
            return grouped;
        }

        /// <summary>
        /// Returns one tuple per batch, where FileName is the policy name, Json is the serialised
        /// payload and RuleCount is the batch size. maxRulesPerPolicy must be positive, because the
        /// batching divides rule indexes by it and zero throws. DisplayName on the input rules is
        /// overwritten in place.
        /// </summary>
        public List<(string FileName, string Json, int RuleCount)> ConvertToIntunePayloads(
            IEnumerable<FirewallRule> rules,
            string profileNamePrefix,
            int maxRulesPerPolicy = 100,
            string? templateId = null,
            Dictionary<string, string>? templateSettingMap = null)
        {
            var rulesList = rules.ToList();
            var result = new List<(string, string, int)>();

            // Counts names case-insensitively, so "Web" and "WEB" count as duplicates. A null
            // DisplayName would throw here, so every rule needs a name.
            var nameCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rulesList)
            {
                nameCount.TryGetValue(r.DisplayName, out var cnt);
                nameCount[r.DisplayName] = cnt + 1;
            }
            // Only names seen more than once enter phase 1; names seen once keep their text unless
            // phase 2 finds a clash.
            var dupeNames = new HashSet<string>(
                nameCount.Where(kv => kv.Value > 1).Select(kv => kv.Key),
                StringComparer.OrdinalIgnoreCase);

            // Holds every final name given out so far, in list order, and both phases check
            // against it.
            var assignedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dedupedRules = new List<FirewallRule>();
            foreach (var rule in rulesList)
            {
                // Phase 1: disambiguate names that appear multiple times in this merged set
                if (dupeNames.Contains(rule.DisplayName))
                {
                    // The suffix is built from protocol and direction. Two rules named "Web", one
                    // TCP Inbound and one UDP Outbound, become "Web [TCP-In]" and "Web [UDP-Out]".
                    // A protocol of "Any" adds nothing, and any direction other than Inbound
                    // becomes "Out".
                    var baseName = rule.DisplayName;
                    var suffixParts = new List<string>();
                    if (!string.IsNullOrEmpty(rule.Protocol) && rule.Protocol != "Any")
                        suffixParts.Add(rule.Protocol);
                    if (!string.IsNullOrEmpty(rule.Direction))
                        suffixParts.Add(rule.Direction.Equals("Inbound", StringComparison.OrdinalIgnoreCase) ? "In" : "Out");

                    string suffix = suffixParts.Count > 0 ? string.Join("-", suffixParts) : "";
                    string candidate = string.IsNullOrEmpty(suffix) ? baseName : $"{baseName} [{suffix}]";

                    // A later rule with the same base name and suffix gets a counter. A second TCP
                    // Inbound "Web" becomes "Web [TCP-In-2]", then "Web [TCP-In-3]", and a rule
                    // with no suffix becomes "Web [2]".
                    int counter = 2;
                    while (assignedNames.Contains(candidate))
                    {
                        candidate = string.IsNullOrEmpty(suffix)
                            ? $"{baseName} [{counter}]"
                            : $"{baseName} [{suffix}-{counter}]";
                        counter++;
                    }
                    rule.DisplayName = candidate;
                }

                // Phase 2: final safety dedup -- guarantee uniqueness across the whole set.
                if (assignedNames.Contains(rule.DisplayName))
                {
                    // Catches a unique input name that clashes with a name made in phase 1. If
                    // "Web [TCP-In]" was already generated and a rule literally named "Web
                    // [TCP-In]" follows, it becomes "Web [TCP-In] [2]".
                    int counter = 2;
                    string baseName = rule.DisplayName;
                    while (assignedNames.Contains(rule.DisplayName))
                    {
                        rule.DisplayName = $"{baseName} [{counter}]";
                        counter++;
                    }
                }

                // Recording the name only after both phases guarantees that later rules see it.
                assignedNames.Add(rule.DisplayName);
                dedupedRules.Add(rule);
            }

            // Integer division by the batch size splits rules in order. With 250 rules and a limit
            // of 100, indexes 0–99, 100–199 and 200–249 form batches of 100, 100 and 50.
            var batches = dedupedRules.Select((r, i) => (Rule: r, Index: i))
                .GroupBy(x => x.Index / maxRulesPerPolicy)
                .ToList();

            int batchNum = 0;

            foreach (var batch in batches)
            {
                batchNum++;
                // A single batch keeps the prefix as is; otherwise batches are numbered from 1,
                // such as "Prefix (1)" and "Prefix (2)".
                string policyName = batches.Count == 1
                    ? profileNamePrefix
                    : $"{profileNamePrefix} ({batchNum})";

                var batchRules = batch.Select(b => b.Rule).ToList();
                // Must run before the payload is built, because BuildRuleChildren reads
                // DisplayName. Truncation to 100 characters can make two names that were unique
                // across the whole set identical within a batch.
                EnsureUniqueNamesInBatch(batchRules);
                var payload = BuildSettingsCatalogPayload(policyName, batchRules, templateId, templateSettingMap);
                // The payload is nested dictionaries and lists, so the JSON shape follows their
                // runtime types and the dictionary keys are written verbatim as property names.
                var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                // The count comes from the batch grouping, which always matches batchRules.Count.
                result.Add((policyName, json, batch.Count()));
            }

            return result;
        }

        /// <summary>
        /// Writes each payload to "&lt;name&gt;.json" in outputDirectory, creating the directory if
        /// needed, and returns the paths in payload order.
        /// </summary>
        public List<string> ExportToJsonFiles(List<(string FileName, string Json, int RuleCount)> payloads, string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            var paths = new List<string>();

            foreach (var (fileName, json, _) in payloads)
            {
                // Each run of characters invalid in file names on the current OS is split out and
                // rejoined with "_", so "Web/Edge (2)" becomes "Web_Edge (2)". Two names that
                // sanitise alike write to the same path, and the later payload overwrites the
                // earlier one.
                string safeName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
                string path = Path.Combine(outputDirectory, safeName + ".json");
                File.WriteAllText(path, json);
                paths.Add(path);
            }

            return paths;
        }

        /// <summary>
        /// Builds one policy whose single setting is a group collection, with one group value per
        /// rule carrying that rule's child settings.
        /// </summary>
        private static object BuildSettingsCatalogPayload(
            string policyName,
            List<FirewallRule> rules,
            string? templateId = null,
            Dictionary<string, string>? templateSettingMap = null)
        {
            // Template data is used only when both an id and a non-empty map are given; otherwise
            // no template references are added anywhere.
            bool hasTemplate = !string.IsNullOrEmpty(templateId) && templateSettingMap != null && templateSettingMap.Count > 0;

            // Passing null instead of the map stops BuildRuleChildren from stamping template
            // references when no template is in use.
            var ruleGroups = rules.Select(rule => new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationGroupSettingValue",
                ["children"] = BuildRuleChildren(rule, hasTemplate ? templateSettingMap : null)
            }).ToList<object>();

            // The "{firewallrulename}" part is literal text here, since the string is not
            // interpolated.
            var rulesetGroupCollection = new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationGroupSettingCollectionInstance",
                ["settingDefinitionId"] = "vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}",
                ["groupSettingCollectionValue"] = ruleGroups
            };

            // The collection itself gets a template reference only when the map has an entry for
            // the collection's own definition id.
            if (hasTemplate && templateSettingMap!.TryGetValue("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}", out var tmplId))
            {
                rulesetGroupCollection["settingInstanceTemplateReference"] = new Dictionary<string, string>
                {
                    ["settingInstanceTemplateId"] = tmplId
                };
            }

            var settings = new List<object>
            {
                new Dictionary<string, object?>
                {
                    ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationSetting",
                    ["settingInstance"] = rulesetGroupCollection
                }
            };

            // The description embeds the batch's rule count, and technologies changes with
            // template use.
            var payload = new Dictionary<string, object?>
            {
                ["name"] = policyName,
                ["description"] = $"Migrated firewall rules - {rules.Count} rules",
                ["platforms"] = "windows10",
                ["technologies"] = hasTemplate ? "mdm,microsoftSense" : "mdm",
                ["roleScopeTagIds"] = new[] { "0" },
                ["settings"] = settings
            };

            // Added last so that payloads without a template carry no templateReference key at
            // all.
            if (hasTemplate)
            {
                payload["templateReference"] = new Dictionary<string, string>
                {
                    ["templateId"] = templateId!
                };
            }

            return payload;
        }

        /// <summary>
        /// Always emits enabled, name, direction and action, in that order, and then adds optional
        /// settings only for fields with usable values. Direction and Action must be non-null,
        /// since both are compared without a null check.
        /// </summary>
        private static List<object> BuildRuleChildren(FirewallRule rule, Dictionary<string, string>? templateMap = null)
        {
            var children = new List<object>();

            // The option id is the definition id with "_1" for enabled or "_0" for disabled
            // appended.
            children.Add(CreateChoiceSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_enabled",
                "vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_enabled_" + (rule.Enabled ? "1" : "0")));

            // The name is sanitised again here, so a blank name is sent as "Unnamed Rule" even if
            // the batch step was skipped.
            children.Add(CreateSimpleStringSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_name",
                SanitizeRuleName(rule.DisplayName)));

            // Any value other than Inbound, case-insensitive, maps to "out".
            string intuneDirection = rule.Direction.Equals("Inbound", StringComparison.OrdinalIgnoreCase) ? "in" : "out";
            children.Add(CreateChoiceSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_direction",
                "vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_direction_" + intuneDirection));

            // Only "Allow" maps to "1"; "Block" or any other value maps to "0".
            string intuneAction = rule.Action.Equals("Allow", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
            children.Add(CreateChoiceSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_action_type",
                "vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_action_type_" + intuneAction));

            if (!string.IsNullOrEmpty(rule.Protocol) && rule.Protocol != "Any")
            {
                // Known protocol names and numeric strings map to numbers: "TCP" gives 6 and "47"
                // gives 47. A name that is neither, such as "GRE", gives null, and the rule is
                // sent with no protocol setting.
                int? protocolNum = MapProtocolToNumber(rule.Protocol);
                if (protocolNum.HasValue)
                {
                    children.Add(CreateIntegerSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_protocol", protocolNum.Value));
                }
            }

            // Each profile name found adds one option: Domain gives profiles_1, Private profiles_2
            // and Public profiles_4. "Domain, Private" yields two options.
            if (!string.IsNullOrEmpty(rule.Profile) && rule.Profile != "Any")
            {
                var profileChoices = new List<object>();
                if (rule.Profile.Contains("Domain", StringComparison.OrdinalIgnoreCase))
                    profileChoices.Add(CreateChoiceValue("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_profiles_1"));
                if (rule.Profile.Contains("Private", StringComparison.OrdinalIgnoreCase))
                    profileChoices.Add(CreateChoiceValue("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_profiles_2"));
                if (rule.Profile.Contains("Public", StringComparison.OrdinalIgnoreCase))
                    profileChoices.Add(CreateChoiceValue("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_profiles_4"));

                // Sets of zero or all three profiles are omitted, so the rule carries no profiles
                // setting in those cases.
                if (profileChoices.Count > 0 && profileChoices.Count < 3)
                {
                    children.Add(new Dictionary<string, object?>
                    {
                        ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationChoiceSettingCollectionInstance",
                        ["settingDefinitionId"] = "vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_profiles",
                        ["choiceSettingCollectionValue"] = profileChoices
                    });
                }
            }

            // Ports that parse to nothing, such as keyword-only values, add no setting.
            if (!string.IsNullOrEmpty(rule.LocalPort) && rule.LocalPort != "Any")
            {
                var portRanges = ParsePortRanges(rule.LocalPort);
                if (portRanges.Count > 0)
                {
                    children.Add(CreateStringCollectionSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_localportranges", portRanges));
                }
            }

            if (!string.IsNullOrEmpty(rule.RemotePort) && rule.RemotePort != "Any")
            {
                // Remote ports use the same parsing and skip rule as local ports.
                var portRanges = ParsePortRanges(rule.RemotePort);
                if (portRanges.Count > 0)
                {
                    children.Add(CreateStringCollectionSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_remoteportranges", portRanges));
                }
            }

            if (!string.IsNullOrEmpty(rule.LocalAddress) && rule.LocalAddress != "Any")
            {
                // Unlike ports, the address collection is added even when parsing leaves it empty.
                var addressRanges = ParseAddressRanges(rule.LocalAddress);
                children.Add(CreateStringCollectionSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_localaddressranges", addressRanges));
            }

            if (!string.IsNullOrEmpty(rule.RemoteAddress) && rule.RemoteAddress != "Any")
            {
                var addressRanges = ParseAddressRanges(rule.RemoteAddress);
                children.Add(CreateStringCollectionSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_remoteaddressranges", addressRanges));
            }

            // The program path is passed through unchanged, with no normalisation.
            if (!string.IsNullOrEmpty(rule.Program) && rule.Program != "Any")
            {
                children.Add(CreateSimpleStringSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_app_filepath", rule.Program));
            }

            var interfaceChoices = new List<object>();
            // A blank, "Any" or "All" interface type selects the single "all" option.
            if (string.IsNullOrEmpty(rule.InterfaceType) || rule.InterfaceType.Equals("Any", StringComparison.OrdinalIgnoreCase) || rule.InterfaceType.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                interfaceChoices.Add(CreateChoiceValue("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_interfacetypes_all"));
            }
            else
            {
                // Each comma-separated entry maps case-insensitively, with "MBB" as an alias for
                // "mobilebroadband". Unrecognised entries are dropped, and if every entry is
                // dropped no interfacetypes setting is emitted.
                var intTypes = rule.InterfaceType.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var itype in intTypes)
                {
                    string? mapped = itype.ToLowerInvariant() switch
                    {
                        "remoteaccess" => "remoteaccess",
                        "wireless" => "wireless",
                        "lan" => "lan",
                        "mbb" => "mobilebroadband",
                        "mobilebroadband" => "mobilebroadband",
                        "all" => "all",
                        _ => null
                    };
                    if (mapped != null)
                    {
                        // The doubled braces in this interpolated string produce the same literal
                        // "{firewallrulename}" text used in the other ids.
                        interfaceChoices.Add(CreateChoiceValue($"vendor_msft_firewall_mdmstore_firewallrules_{{firewallrulename}}_interfacetypes_{mapped}"));
                    }
                }
            }
            if (interfaceChoices.Count > 0)
            {
                children.Add(new Dictionary<string, object?>
                {
                    ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationChoiceSettingCollectionInstance",
                    ["settingDefinitionId"] = "vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_interfacetypes",
                    ["choiceSettingCollectionValue"] = interfaceChoices
                });
            }

            // Descriptions longer than 255 characters are cut to their first 255.
            if (!string.IsNullOrEmpty(rule.Description))
            {
                children.Add(CreateSimpleStringSetting("vendor_msft_firewall_mdmstore_firewallrules_{firewallrulename}_description",
                    rule.Description.Length > 255 ? rule.Description.Substring(0, 255) : rule.Description));
            }

            // Stamp a settingInstanceTemplateReference on each child setting whose
            // definition id is found in the template map.
            if (templateMap != null)
            {
                // Only top-level children are stamped; choice values nested inside collection
                // settings carry no settingDefinitionId and are left as they are.
                foreach (var child in children.OfType<Dictionary<string, object?>>())
                {
                    if (child.TryGetValue("settingDefinitionId", out var defIdObj) &&
                        defIdObj is string defId &&
                        templateMap.TryGetValue(defId, out var tmplId))
                    {
                        child["settingInstanceTemplateReference"] = new Dictionary<string, string>
                        {
                            ["settingInstanceTemplateId"] = tmplId
                        };
                    }
                }
            }

            return children;
        }

        /// <summary>
        /// The value is the full option id, not a bare number, and the nested children list is
        /// always present but empty.
        /// </summary>
        private static object CreateChoiceSetting(string definitionId, string value)
        {
            return new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationChoiceSettingInstance",
                ["settingDefinitionId"] = definitionId,
                ["choiceSettingValue"] = new Dictionary<string, object?>
                {
                    ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationChoiceSettingValue",
                    ["value"] = value,
                    ["children"] = new List<object>()
                }
            };
        }

        /// <summary>
        /// Wraps one string in a simple setting instance.
        /// </summary>
        private static object CreateSimpleStringSetting(string definitionId, string value)
        {
            return new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationSimpleSettingInstance",
                ["settingDefinitionId"] = definitionId,
                ["simpleSettingValue"] = new Dictionary<string, object?>
                {
                    ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationStringSettingValue",
                    ["value"] = value
                }
            };
        }

        /// <summary>
        /// Same shape as the string setting, but the value type is integer, so the JSON carries a
        /// number.
        /// </summary>
        private static object CreateIntegerSetting(string definitionId, int value)
        {
            return new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationSimpleSettingInstance",
                ["settingDefinitionId"] = definitionId,
                ["simpleSettingValue"] = new Dictionary<string, object?>
                {
                    ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationIntegerSettingValue",
                    ["value"] = value
                }
            };
        }

        /// <summary>
        /// Each string becomes its own typed value entry, and input order and count are kept.
        /// </summary>
        private static object CreateStringCollectionSetting(string definitionId, List<string> values)
        {
            return new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationSimpleSettingCollectionInstance",
                ["settingDefinitionId"] = definitionId,
                ["simpleSettingCollectionValue"] = values.Select(v => new Dictionary<string, object?>
                {
                    ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationStringSettingValue",
                    ["value"] = v
                }).ToList()
            };
        }

        /// <summary>
        /// Wraps the given children in a group collection with exactly one group value.
        /// </summary>
        private static object CreateGroupSetting(string definitionId, List<object> children)
        {
            return new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationGroupSettingCollectionInstance",
                ["settingDefinitionId"] = definitionId,
                ["groupSettingCollectionValue"] = new List<object>
                {
                    new Dictionary<string, object?>
                    {
                        ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationGroupSettingValue",
                        ["children"] = children
                    }
                }
            };
        }

        /// <summary>
        /// A bare choice value for use inside collection settings, without the instance wrapper
        /// that CreateChoiceSetting adds.
        /// </summary>
        private static object CreateChoiceValue(string choiceOptionId)
        {
            return new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.deviceManagementConfigurationChoiceSettingValue",
                ["value"] = choiceOptionId,
                ["children"] = new List<object>()
            };
        }

        /// <summary>
        /// Matches after upper-casing, so "udp" gives 17. Other input falls back to integer
        /// parsing, so "41" gives 41 and "GRE" gives null.
        /// </summary>
        private static int? MapProtocolToNumber(string protocol)
        {
            return protocol.ToUpperInvariant() switch
            {
                "TCP" => 6,
                "UDP" => 17,
                "ICMPV4" or "ICMPv4" => 1,
                "ICMPV6" or "ICMPv6" => 58,
                _ => int.TryParse(protocol, out var num) ? num : null
            };
        }

        /// <summary>
        /// Builds a bit mask from profile names, so "Domain,Public" gives 1 | 4 = 5 and a string
        /// with none of the names gives 0.
        /// </summary>
        private static int MapProfileToIntune(string profile)
        {
            int value = 0;
            if (profile.Contains("Domain", StringComparison.OrdinalIgnoreCase)) value |= 1;
            if (profile.Contains("Private", StringComparison.OrdinalIgnoreCase)) value |= 2;
            if (profile.Contains("Public", StringComparison.OrdinalIgnoreCase)) value |= 4;
            return value;
        }

        /// <summary>
        /// Splits on commas and trims, drops "Any" and anything not numeric, and removes
        /// duplicates. "80, 443,1000-2000,RPC,80" gives ["80", "443", "1000-2000"].
        /// </summary>
        private static List<string> ParsePortRanges(string ports)
        {
            return ports.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(p => !string.IsNullOrEmpty(p) && !p.Equals("Any", StringComparison.OrdinalIgnoreCase) && IsNumericPortOrRange(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Each part split on '-' must parse as an integer from 0 to 65535. "1000-2000" passes,
        /// while "5-" fails because its second part is empty.
        /// </summary>
        private static bool IsNumericPortOrRange(string value)
        {
            foreach (var part in value.Split('-', StringSplitOptions.None))
            {
                if (!int.TryParse(part.Trim(), out var port) || port < 0 || port > 65535)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Addresses are not validated, only trimmed, stripped of "Any" and de-duplicated
        /// case-insensitively.
        /// </summary>
        private static List<string> ParseAddressRanges(string addresses)
        {
            return addresses.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(a => !string.IsNullOrEmpty(a) && !a.Equals("Any", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Blank names become "Unnamed Rule", and longer names are cut to their first 100
        /// characters.
        /// </summary>
        private static string SanitizeRuleName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Unnamed Rule";

            if (name.Length > 100)
                name = name.Substring(0, 100);

            return name;
        }

        /// <summary>
        /// Writes the sanitised name back to every rule, even a unique one. A later clash gets "
        /// (n)" with the base trimmed so the result stays within 100 characters: a repeated
        /// 100-character name becomes its first 96 characters plus " (2)". The loop keeps raising n
        /// until HashSet.Add accepts the candidate.
        /// </summary>
        private static void EnsureUniqueNamesInBatch(List<FirewallRule> batch)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in batch)
            {
                var san = SanitizeRuleName(rule.DisplayName);
                if (!used.Add(san))
                {
                    int suffix = 2;
                    string candidate;
                    do
                    {
                        var tag = $" ({suffix})";
                        var trim = 100 - tag.Length;
                        candidate = (san.Length > trim ? san.Substring(0, trim) : san) + tag;
                        suffix++;
                    } while (!used.Add(candidate));

                    rule.DisplayName = candidate;
                }
                else
                {
                    rule.DisplayName = san;
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive names are matched first. A value still unmatched is classified
        /// GroupPolicy if it contains "GroupPolicy" or begins with '{', and MDM if it contains
        /// "MDM"; anything else is returned as given. For example, "PersistentStore" gives Local
        /// and "Dynamic" gives Dynamic.
        /// </summary>
        private static string ClassifySourceType(string source)
        {
            if (string.IsNullOrEmpty(source))
                return "Local";

            return source switch
            {
                "Local" or "Unknown" or "Hardcoded" or "HostFirewallLocal" or "PersistentStore" => "Local",
                "GroupPolicy" or "HostFirewallGroupPolicy" => "GroupPolicy",
                "MDM" => "MDM",
                "Dynamic" or "Generated" => "Dynamic",
                _ when source.Contains("GroupPolicy", StringComparison.OrdinalIgnoreCase) || source.StartsWith("{", StringComparison.Ordinal) => "GroupPolicy",
                _ when source.Contains("MDM", StringComparison.OrdinalIgnoreCase) => "MDM",
                _ => source
            };
        }
    }
}
