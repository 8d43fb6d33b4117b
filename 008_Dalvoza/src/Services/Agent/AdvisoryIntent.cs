/*
 * Classifies a free-text question into an AdvisoryKind by testing ordered phrase lists, then maps
 * that kind to how much local evidence to collect and to a sentence explaining the choice. Of is
 * the only method that reads the question; Appetite and Rationale take its result, and None,
 * returned when nothing matches, gets the Broad appetite and an empty rationale.
 */
using System;
using System.Linq;

namespace Dalvoza.Services.Agent
{
    /// <summary>
    /// Questions that are ABOUT a fleet or ABOUT how to run one, not about this machine. For those
    /// the answer is architecture plus a small set of central queries, and local evidence from this
    /// one endpoint is not evidence for anything the answer says.
    /// </summary>
    public static class AdvisoryIntent
    {
        /// <summary>
        /// ORDERED. The first family whose phrase appears wins, so the ordering is the decision.
        /// </summary>
        public static AdvisoryKind Of(string question)
        {
            // A null, empty or whitespace-only question is classified as None before any phrase is
            // tested.
            if (string.IsNullOrWhiteSpace(question)) return AdvisoryKind.None;
            // All phrases are written in lowercase, so lowering the question once makes the
            // ordinal substring checks below case-insensitive.
            string q = question.ToLowerInvariant();
            // Matching is plain substring containment with no word boundary, so "teach" also
            // matches "teacher" and "remove" also matches "removed".
            bool any(params string[] p) => p.Any(x => q.Contains(x, StringComparison.Ordinal));

            // Tested before the inventory list, so "how many machines across my fleet" returns
            // FleetAutomation even though it also contains "how many machines".
            if (any("across 500", "across my fleet", "across all machines", "across hundreds", "across thousands",
                    "automate this check", "every machine", "at scale",
                    "fleet wide", "fleet-wide", "across the estate", "across our estate",
                    "on all our machines", "for all our devices")) return AdvisoryKind.FleetAutomation;

            // Reached only when no automation phrase matched; for example "which machines in my
            // tenant" returns FleetInventory.
            if (any("how many machines", "how many devices", "how many endpoints", "how many of my", "how many of our",
                    "which machines", "which devices", "list the machines", "list all machines",
                    "count of machines", "in my organisation", "in my organization",
                    "in our organisation", "in our organization", "in my tenant", "in our tenant",
                    "in my estate", "across my organisation", "across my organization",
                    "company wide", "company-wide", "org wide", "org-wide",
                    "all my machines", "all our machines", "all my devices", "all our devices")) return AdvisoryKind.FleetInventory;

            // Only questions that ask for the COMMANDS belong here.
            if (any("powershell script", "script to collect", "script that collects", "write me a script",
                    "collect all this", "gather all this", "script to gather")) return AdvisoryKind.CollectionScript;

            // Script requests are tested first, so "write me a script to teach this" returns
            // CollectionScript, not Teaching.
            if (any("junior analyst", "new analyst", "learn first", "someone new", "teach",
                    "getting started in", "new to security", "onboarding an analyst")) return AdvisoryKind.Teaching;

            // PAIRED, BECAUSE EITHER HALF ALONE IS WRONG: a hypothetical AND a disabling verb.
            if (any("what would happen", "what happens", "what if i")
                && any("disable", "turn off", "turned off", "turning off", "turn it off", "turned it off", "turning it off",
                       "switch off", "switched off", "switching off", "switch it off", "switched it off", "switching it off",
                       "uninstall", "remove")) return AdvisoryKind.DisableControl;

            // Tested last, so a question such as "what if i disable it if this were a server" has
            // already returned DisableControl.
            if (any("were a domain controller", "was a domain controller", "were a server", "was a server",
                    "on a server instead", "if this were a", "if this was a")) return AdvisoryKind.DifferentMachineType;

            // A question that matches no phrase in any list falls through to None.
            return AdvisoryKind.None;
        }

        /// <summary>
        /// None has no arm of its own, so it reaches the discard arm and gets Broad, the same as
        /// CollectionScript.
        /// </summary>
        public static EvidenceAppetite Appetite(AdvisoryKind kind) => kind switch
        {
            // Nothing on this machine is evidence for any claim these branches make.
            AdvisoryKind.FleetAutomation or AdvisoryKind.FleetInventory => EvidenceAppetite.KnowledgeOnly,
            AdvisoryKind.Teaching => EvidenceAppetite.Light,
            AdvisoryKind.DifferentMachineType => EvidenceAppetite.Light,
            AdvisoryKind.DisableControl => EvidenceAppetite.Focused,
            AdvisoryKind.CollectionScript => EvidenceAppetite.Broad,
            _ => EvidenceAppetite.Broad
        };

        /// <summary>
        /// None, and any value without an arm, yields an empty string rather than null.
        /// </summary>
        public static string Rationale(AdvisoryKind kind) => kind switch
        {
            AdvisoryKind.FleetAutomation =>
                "This asks how to run a check across an estate, not what this machine's state is. The answer is an architecture and a set of central queries, so this machine's posture is not collected - it would not be evidence for anything in the answer.",
            AdvisoryKind.FleetInventory =>
                "This asks for a number across the estate. I read one endpoint, so I cannot produce it - the answer says where that number does live rather than reporting this machine as though it were the fleet.",
            AdvisoryKind.Teaching =>
                "This asks what someone should learn, so it is answered from principles with a worked example taken from this machine rather than from a full sweep of it.",
            AdvisoryKind.DifferentMachineType =>
                "This asks how the conclusions would change on a different kind of machine. The findings are the same; what changes is their priority, so only the analysis is read.",
            AdvisoryKind.DisableControl =>
                "This asks what a control is currently carrying, so the controls it would affect are read - not the whole machine.",
            AdvisoryKind.CollectionScript =>
                "This asks for the commands behind the answer, so the collectors are run: the script is built from the sources actually read rather than from a template.",
            _ => string.Empty
        };
    }
}
