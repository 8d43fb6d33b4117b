using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using Dalvoza.Services;

namespace Dalvoza.Models
{
    /// <summary>
    /// A named set of per-application decisions (one per application key), kept as JSON by
    /// AppControlDecisionStore and shared by export, import and merge.
    /// </summary>
    public sealed class AppControlDecisionLedger
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int Version { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public List<AppControlDecision> Decisions { get; set; } = new();

        /// <summary>Set when the stored ledger could not be read and this one is an empty stand-in.</summary>
        [JsonIgnore]
        public string? LoadError { get; set; }

        private Dictionary<string, AppControlDecision>? _byKey;

        private Dictionary<string, AppControlDecision> Index => _byKey ??= BuildIndex();

        /// <summary>Rebuilds the key lookup after Decisions was replaced (for example by deserialisation).</summary>
        public void Reindex() => _byKey = BuildIndex();

        private Dictionary<string, AppControlDecision> BuildIndex()
        {
            var index = new Dictionary<string, AppControlDecision>(StringComparer.OrdinalIgnoreCase);
            // A later duplicate of a key wins, as it would on a fresh upsert.
            foreach (var d in Decisions) index[d.Key] = d;
            return index;
        }

        public AppControlDecision? Find(string key) =>
            !string.IsNullOrEmpty(key) && Index.TryGetValue(key, out var d) ? d : null;

        /// <summary>Creates or replaces the decision for one application, stamped now and by the given (or current) user.</summary>
        public AppControlDecision Upsert(string key, string publisher, string productName, string fileName,
            AppControlDecisionState state, string ruleLevel, string rationale, string owner, string reference,
            long deviceCount, string? decidedBy = null)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("An application key is required.", nameof(key));
            var decision = Find(key);
            if (decision is null)
            {
                decision = new AppControlDecision { Key = key };
                Decisions.Add(decision);
                Index[key] = decision;
            }
            decision.Publisher = publisher ?? "";
            decision.ProductName = productName ?? "";
            decision.FileName = fileName ?? "";
            decision.State = state;
            decision.RuleLevel = ruleLevel ?? "";
            decision.Rationale = rationale ?? "";
            decision.Owner = owner ?? "";
            decision.Reference = reference ?? "";
            decision.DeviceCountAtDecision = deviceCount;
            decision.DecidedUtc = DateTime.UtcNow;
            decision.DecidedBy = string.IsNullOrWhiteSpace(decidedBy) ? Environment.UserName : decidedBy;
            return decision;
        }

        public bool Remove(string key)
        {
            var decision = Find(key);
            if (decision is null) return false;
            Decisions.Remove(decision);
            Index.Remove(key);
            return true;
        }

        /// <summary>Progress over the given application keys: each key counts once, under its recorded state.</summary>
        public AppControlDecisionProgress GetProgress(IEnumerable<string> keys)
        {
            var distinct = keys.Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var states = distinct.Select(k => Find(k)?.State ?? AppControlDecisionState.Undecided).ToList();
            return new AppControlDecisionProgress
            {
                Total = distinct.Count,
                Allowed = states.Count(s => s == AppControlDecisionState.Allow),
                Blocked = states.Count(s => s == AppControlDecisionState.Block),
                Deferred = states.Count(s => s == AppControlDecisionState.Defer),
                NeedInfo = states.Count(s => s == AppControlDecisionState.NeedInfo),
            };
        }

        /// <summary>
        /// Folds another ledger into this one. A new key is added; a differing decision is taken
        /// only when it was made more recently, and when two people decided differently the
        /// conflict is reported.
        /// </summary>
        public AppControlDecisionMergeResult MergeFrom(AppControlDecisionLedger other)
        {
            ArgumentNullException.ThrowIfNull(other);
            var result = new AppControlDecisionMergeResult();
            foreach (var incoming in other.Decisions.Where(d => !string.IsNullOrWhiteSpace(d.Key)))
            {
                var local = Find(incoming.Key);
                if (local is null)
                {
                    var copy = Copy(incoming);
                    Decisions.Add(copy);
                    Index[copy.Key] = copy;
                    result.Added++;
                    continue;
                }

                if (SameDecision(local, incoming))
                {
                    result.Unchanged++;
                    continue;
                }

                var incomingNewer = (incoming.DecidedUtc ?? DateTime.MinValue) > (local.DecidedUtc ?? DateTime.MinValue);
                if (local.State != incoming.State
                    && !string.Equals(local.DecidedBy, incoming.DecidedBy, StringComparison.OrdinalIgnoreCase))
                {
                    var winner = incomingNewer ? incoming : local;
                    result.Conflicts.Add($"{incoming.Key}: {local.DecidedBy} chose {local.State}, {incoming.DecidedBy} chose {incoming.State}; kept {winner.State} ({winner.DecidedBy}).");
                }

                if (incomingNewer)
                {
                    var index = Decisions.IndexOf(local);
                    var copy = Copy(incoming);
                    Decisions[index] = copy;
                    Index[copy.Key] = copy;
                    result.Updated++;
                }
                else
                {
                    result.Unchanged++;
                }
            }
            return result;
        }

        private static bool SameDecision(AppControlDecision a, AppControlDecision b) =>
            a.State == b.State && a.RuleLevel == b.RuleLevel && a.Rationale == b.Rationale
            && a.Owner == b.Owner && a.Reference == b.Reference;

        private static AppControlDecision Copy(AppControlDecision d) => new()
        {
            Key = d.Key, Publisher = d.Publisher, ProductName = d.ProductName, FileName = d.FileName,
            State = d.State, RuleLevel = d.RuleLevel, Rationale = d.Rationale, Owner = d.Owner,
            Reference = d.Reference, DecidedUtc = d.DecidedUtc, DecidedBy = d.DecidedBy,
            DeviceCountAtDecision = d.DeviceCountAtDecision,
        };

        /// <summary>One CSV row per decision, with a header; fields are quoted where needed.</summary>
        public string ToCsv()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Key,Publisher,ProductName,FileName,Decision,RuleLevel,Rationale,Owner,Reference,DecidedUtc,DecidedBy,DeviceCountAtDecision");
            foreach (var d in Decisions)
            {
                sb.AppendLine(string.Join(",",
                    Csv(d.Key), Csv(d.Publisher), Csv(d.ProductName), Csv(d.FileName), d.State.ToString(),
                    Csv(d.RuleLevel), Csv(d.Rationale), Csv(d.Owner), Csv(d.Reference),
                    d.DecidedUtc?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) ?? "",
                    Csv(d.DecidedBy), d.DeviceCountAtDecision.ToString(CultureInfo.InvariantCulture)));
            }
            return sb.ToString();
        }

        private static string Csv(string? value)
        {
            var v = value ?? "";
            return v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }
    }
}
