/*
 * Defines the result shapes of an application-control inventory: one record per distinct
 * application, one rollup per publisher, and a container whose tallies are recomputed on every
 * read from its application list. The records hold data and simple derived text only; their
 * counts, flags and recommendations are filled in by whatever code builds the inventory. NeedsRule
 * and Confidence on each application drive the coverage and durability totals on the container.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Dalvoza.Models;

namespace Dalvoza.Services
{
   
    /// <summary>
    /// One entry per distinct application.
    /// </summary>
    public sealed class AppControlApplicationEntry
    {
        public string Key { get; init; } = "";

        public string Publisher { get; init; } = "";
        public string Issuer { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string FileName { get; init; } = "";
        public string OriginalFileName { get; init; } = "";
        public string FileDescription { get; init; } = "";

        public List<string> Versions { get; init; } = new();
        public List<string> Sha256Hashes { get; init; } = new();
        /// <summary>
        /// Distinct host paths this app was observed at.
        /// </summary>
        public List<string> FolderPaths { get; init; } = new();

        /// <summary>
        /// Uses the first and last list entries, so the range reads in order only if Versions is
        /// sorted; ["1.0","1.2","2.0"] gives "1.0 … 2.0 (3 versions)".
        /// </summary>
        public string VersionRange
        {
            get
            {
                return Versions.Count switch
                {
                    0 => "",
                    1 => Versions[0],
                    _ => $"{Versions[0]} … {Versions[^1]} ({Versions.Count} versions)"
                };
            }
        }

        /// <summary>
        /// Returns the first folder in list order, or an empty string when none was recorded.
        /// </summary>
        public string PrimaryFolderPath => FolderPaths.Count > 0 ? FolderPaths[0] : "";

        public bool IsSigned { get; set; }
        public bool IsMicrosoftSigned { get; set; }
        public bool IsKernelMode { get; set; }
        public bool IsScript { get; set; }
        public bool HasUserWritablePath { get; set; }

        public long EventCount { get; set; }
        public long DeviceCount { get; set; }

        public int BlockedEventCount { get; set; }
        public int AuditedEventCount { get; set; }

        public int AllowedByPolicyCount { get; set; }
        public int WouldStillBlockCount { get; set; }
        public int NotEvaluatedCount { get; set; }
        /// <summary>
        /// An application needs a rule when any of its events would still be blocked or was not
        /// evaluated; allowed events alone never set this.
        /// </summary>
        public bool NeedsRule => WouldStillBlockCount > 0 || NotEvaluatedCount > 0;

        /// <summary>
        /// IsMicrosoftSigned is only consulted when IsSigned is true.
        /// </summary>
        public string SigningStatus =>
            IsSigned
                ? (IsMicrosoftSigned ? "Microsoft-signed" : "Third-party signed")
                : "Unsigned";

        /// <summary>
        /// Stays at manual review until the builder sets a recommendation.
        /// </summary>
        public AppControlRuleType RecommendedRuleType { get; set; } = AppControlRuleType.ManualReview;
        public string RecommendedRuleSummary { get; set; } = "";

        public AppControlAuthorizationConfidence Confidence { get; set; } = AppControlAuthorizationConfidence.ManualReview;
    }

    /// <summary>
    /// Publisher-level summary, for "authorize this publisher" decisions where
    /// the exact product/version doesn't matter as much as who signed it.
    /// </summary>
    public sealed class AppControlPublisherRollup
    {
        public string Publisher { get; init; } = "";
        public string Issuer { get; init; } = "";
        public int ApplicationCount { get; set; }
        public long EventCount { get; set; }
        public long DeviceCount { get; set; }
        public int WouldStillBlockCount { get; set; }
        public int AllowedByPolicyCount { get; set; }
        public int KernelModeApplicationCount { get; set; }
        public int UserWritablePathApplicationCount { get; set; }
        public bool IsSigned { get; set; }
        public bool IsMicrosoftSigned { get; set; }

        /// <summary>
        /// Distinct products seen from this publisher.
        /// </summary>
        public List<string> Products { get; init; } = new();

        /// <summary>
        /// Number of distinct devices for this publisher.
        /// Falls back to <see cref="EventCount"/> when no device count is available.
        /// </summary>
        public long Reach => DeviceCount > 0 ? DeviceCount : EventCount;

        public AppControlAuthorizationConfidence Confidence { get; set; } = AppControlAuthorizationConfidence.ManualReview;
    }

    public sealed class AppControlInventory
    {
        /// <summary>
        /// Both lists default to empty, so every tally is 0 rather than failing when nothing was
        /// supplied.
        /// </summary>
        public IReadOnlyList<AppControlApplicationEntry> Applications { get; init; } = Array.Empty<AppControlApplicationEntry>();
        public IReadOnlyList<AppControlPublisherRollup> Publishers { get; init; } = Array.Empty<AppControlPublisherRollup>();

        public long TotalEvents { get; init; }
        public int TotalApplications => Applications.Count;
        public int TotalPublishers => Publishers.Count;
        public int TotalDevices { get; init; }

        /// <summary>
        /// Each tally rescans Applications on every read, so it reflects later changes to entry
        /// properties.
        /// </summary>
        public int SignedApplications => Applications.Count(a => a.IsSigned);
        public int UnsignedApplications => Applications.Count(a => !a.IsSigned);
        public int MicrosoftSignedApplications => Applications.Count(a => a.IsMicrosoftSigned);
        public int KernelModeApplications => Applications.Count(a => a.IsKernelMode);
        public int ScriptApplications => Applications.Count(a => a.IsScript);

        public int ApplicationsNeedingRules => Applications.Count(a => a.NeedsRule);
        /// <summary>
        /// Because the two counts use opposite conditions, ApplicationsNeedingRules plus
        /// ApplicationsAlreadyCovered always equals TotalApplications.
        /// </summary>
        public int ApplicationsAlreadyCovered => Applications.Count(a => !a.NeedsRule);

        public int DurableApplications => Applications.Count(a => a.Confidence == AppControlAuthorizationConfidence.Durable);
        public int BrittleApplications => Applications.Count(a => a.Confidence == AppControlAuthorizationConfidence.Brittle);
        public int ManualReviewApplications => Applications.Count(a => a.Confidence == AppControlAuthorizationConfidence.ManualReview);

        /// <summary>
        /// Stored as given, not derived from the per-application not-evaluated counts.
        /// </summary>
        public bool CoverageKnown { get; init; }
        public int NotEvaluatedApplications => Applications.Count(a => a.NotEvaluatedCount > 0);

        /// <summary>
        /// Defaults to the UTC time of construction unless it is set in the object initializer.
        /// </summary>
        public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;
    }
}
