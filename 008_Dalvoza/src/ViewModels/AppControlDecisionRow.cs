using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza.ViewModels
{
    /// <summary>
    /// View-model for one application row: wraps a required application entry and an optional
    /// decision, and raises change notifications for every value the grid binds.
    /// </summary>
    public sealed class AppControlDecisionRow : INotifyPropertyChanged
    {
        private AppControlDecision? _decision;
        private string _syncStatus = "";
        public string ApplicationGroupKey     { get; set; } = "";
        private string _decisionSourceDisplay = "";
        private string _applicationHeader     = "";
        private string _conflictText          = "";

        public AppControlDecisionRow(
            AppControlApplicationEntry application,
            AppControlDecision?        decision)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            _decision   = decision;
        }

        public AppControlApplicationEntry Application { get; }

        public string Key => Application.Key;

        public string SyncStatus
        {
            get => _syncStatus;
            // Null is stored as an empty string, so the getter never returns null; assigning null
            // when the field is already empty still raises a notification because null differs
            // from "".
            set { if (_syncStatus != value) { _syncStatus = value ?? ""; OnPropertyChanged(); } }
        }

        // Which centrally resolved fleet binding is effective now, and
        // whether the local setting is overriding it. Empty for Fleet views,
        // which have no local side to compare.
        public string DecisionSourceDisplay
        {
            get => _decisionSourceDisplay;
            set { if (_decisionSourceDisplay != value) { _decisionSourceDisplay = value ?? ""; OnPropertyChanged(); } }
        }

        // The Application column cell: the application's own name, with the
        // publisher left wholly to its own column.
        public string ApplicationHeader
        {
            get => _applicationHeader;
            set { if (_applicationHeader != value) { _applicationHeader = value ?? ""; OnPropertyChanged(); } }
        }

        // Settings this application's grouped siblings disagree on, named
        // specifically; empty when everything lines up.
        public string ConflictText
        {
            get => _conflictText;
            set
            {
                if (_conflictText != value)
                {
                    _conflictText = value ?? "";
                    OnPropertyChanged();
                    // HasConflict is computed from this field, so it must be notified alongside it
                    // or the conflict indicator would go stale.
                    OnPropertyChanged(nameof(HasConflict));
                }
            }
        }

        public bool HasConflict => _conflictText.Length > 0;

        public AppControlDecision? Decision
        {
            get => _decision;
            set
            {
                // No equality guard here, unlike the string setters: every assignment re-raises
                // all derived properties so the state, colour and owner cells refresh even when
                // the same decision object was edited in place.
                _decision = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StateDisplay));
                OnPropertyChanged(nameof(StateColor));
                OnPropertyChanged(nameof(IsDecided));
                OnPropertyChanged(nameof(Rationale));
                OnPropertyChanged(nameof(Owner));
                OnPropertyChanged(nameof(DecidedDisplay));
            }
        }

        public bool   IsDecided    => _decision?.IsDecided ?? false;
        /// <summary>
        /// A null decision shows as undecided with a neutral grey, and IsDecided is false.
        /// </summary>
        public string StateDisplay => _decision?.StateDisplay ?? "— Undecided";
        public string StateColor   => _decision?.StateColor   ?? "#6B6B6B";
        public string DecidedDisplay => _decision?.DecidedDisplay ?? "";
        public string Owner        => _decision?.Owner ?? "";
        public string Rationale    => _decision?.Rationale ?? "";

        // Forwards the publisher so the card carries brand identity.
        public string Publisher     => Application.Publisher;
        public string ProductName   => Application.ProductName;
        public string FolderPath
        {
            get
            {
                // Multi-path group — append "(+N more)" so the cell makes the
                // multiplicity visible without forcing the user to drill in.
                if (Application.FolderPaths.Count > 1)
                    return $"{Application.PrimaryFolderPath} (+{Application.FolderPaths.Count - 1} more)";
                return Application.PrimaryFolderPath;
            }
        }
        public string FileName      => Application.FileName;
        public long   DeviceCount   => Application.DeviceCount;
        public long   EventCount    => Application.EventCount;
        public string SigningStatus => Application.SigningStatus;
        public string RecommendedRule => Application.RecommendedRuleType.ToString();
        public string Confidence    => Application.Confidence.ToString();
        public string VersionRange  => Application.VersionRange;

        // Marks the finding that should make an administrator stop triaging and
        // think. High is an unsigned kernel driver, or something the user can
        // rewrite then run; Check is an unsigned script. Everything else scans as
        // None and the card reads as routine.
        public AppControlScrutinyLevel ScrutinyLevel
        {
            get
            {
                // Evaluation order matters: kernel mode is tested first, so a driver never falls
                // through to the user-writable or script checks, and an unsigned driver in a
                // user-writable folder still reads High via the kernel branch.
                var app = Application;
                if (app.IsKernelMode)
                {
                    if (!app.IsSigned)          return AppControlScrutinyLevel.High;
                    // A kernel driver that is signed but not by Microsoft is Check;
                    // IsMicrosoftSigned is only consulted once IsSigned is true, so an unsigned
                    // driver never reaches this line.
                    if (!app.IsMicrosoftSigned) return AppControlScrutinyLevel.Check;
                    // Microsoft-signed kernel driver. Not suspicious, but it is
                    // worth a look - drivers run in kernel, and a driver signed by
                    // Microsoft is normally already trusted by the Default Windows
                    // or Allow Microsoft template. Surfaced as FYI rather than Check.
                    return AppControlScrutinyLevel.Info;
                }
                // A signed file in a user-writable folder stays None; only the unsigned case is
                // treated as replaceable by the user.
                if (!app.IsSigned && app.HasUserWritablePath)
                    return AppControlScrutinyLevel.High;
                if (app.IsScript && !app.IsSigned)
                    return AppControlScrutinyLevel.Check;
                return AppControlScrutinyLevel.None;
            }
        }

        /// <summary>
        /// True for Info as well, so Microsoft-signed drivers are still flagged, just at the lowest
        /// level.
        /// </summary>
        public bool NeedsScrutiny => ScrutinyLevel != AppControlScrutinyLevel.None;

        public string ScrutinyLabel => ScrutinyLevel switch
        {
            AppControlScrutinyLevel.High  => "⚠ HIGH",
            AppControlScrutinyLevel.Check => "⚠ CHECK",
            AppControlScrutinyLevel.Info  => "ⓘ FYI",
            _ => "",
        };

        /// <summary>
        /// Values are colour strings for binding; None maps to Transparent so no badge colour
        /// shows.
        /// </summary>
        public string ScrutinyColor => ScrutinyLevel switch
        {
            AppControlScrutinyLevel.High  => "#C42B1C",
            AppControlScrutinyLevel.Check => "#B7791F",
            AppControlScrutinyLevel.Info  => "#0078D4",
            _ => "Transparent",
        };

        // Why this warrants scrutiny, in plain words for the selected row.
        public string ScrutinyReason
        {
            get
            {
                var app = Application;
                // These branches must stay aligned with ScrutinyLevel: each level except None has
                // a matching reason, and None returns an empty string. A kernel driver that is
                // neither unsigned nor Microsoft-signed lands on the third-party text.
                if (app.IsKernelMode && !app.IsSigned)
                {
                    return "Unsigned kernel driver. Any rule you write for this authorises code that runs with full kernel privilege and carries no signer guarantee, and a hash or path rule will break on the next driver update. Obtain a signed build from the vendor before allowing it.";
                }
                if (app.IsKernelMode && app.IsMicrosoftSigned)
                {
                    return "Microsoft-signed kernel driver - low risk in itself. Worth noting only because drivers run in kernel, and because a driver signed by Microsoft is normally already authorised by a Default Windows or Allow Microsoft base policy. If this is showing as needing a rule, the base template is probably the thing to fix rather than writing a driver rule.";
                }
                if (app.IsKernelMode)
                {
                    return "Third-party signed kernel driver. Signed drivers are the Bring-Your-Own-Vulnerable-Driver vector - being signed is what makes a vulnerable driver usable to an attacker, not what makes it safe. Check it against Microsoft's recommended driver blocklist, and prefer a rule scoped to this driver over a broad publisher rule that would admit every driver from the same signer.";
                }
                if (!app.IsSigned && app.HasUserWritablePath)
                {
                    return "Unsigned, and runs from a folder a standard user can write to. A path or file-name rule here can be satisfied by any file the user later drops in with the same name. Pin it by SHA256 hash, or move it somewhere only administrators can write.";
                }
                if (app.IsScript && !app.IsSigned)
                {
                    return "Unsigned script. Prefer signing your scripts and allowing the signing certificate over hash-allowing individual script files, which you will have to redo on every edit.";
                }
                return "";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
