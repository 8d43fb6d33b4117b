using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Dalvoza.Services;

namespace Dalvoza.Models
{
    // A policy file (.cip, .p7b or .xml) loaded for review. Raises
    // PropertyChanged so bound rows update when the status, the counts or
    // the parsed policy change.

    public sealed class AppControlPolicySource : INotifyPropertyChanged
    {
        /// <summary>
        /// FileName, Extension and SourceType are all derived from this path, so it is set once at
        /// init and nothing raises change notifications for them.
        /// </summary>
        public string FilePath { get; init; } = "";
        public string FileName => System.IO.Path.GetFileName(FilePath);
        /// <summary>
        /// Lower-cased so ".CIP" and ".cip" select the same SourceType label; an unrecognised
        /// extension is shown as it stands.
        /// </summary>
        public string Extension => System.IO.Path.GetExtension(FilePath).ToLowerInvariant();
        public string SourceType => Extension switch
        {
            ".cip" => "Binary (.cip)",
            ".p7b" => "Signed (.p7b)",
            ".xml" => "Policy XML",
            _ => Extension,
        };
        /// <summary>
        /// New sources start selected, unlike vendor rows, which start unselected.
        /// </summary>
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }
        private string _status = "(pending)";
        public string Status
        {
            get => _status;
            set { if (_status != value) { _status = value; OnPropertyChanged(); } }
        }
        private string _policyId = "";
        public string PolicyId
        {
            get => _policyId;
            set { if (_policyId != value) { _policyId = value; OnPropertyChanged(); } }
        }
        private string _friendlyName = "";
        public string FriendlyName
        {
            get => _friendlyName;
            set { if (_friendlyName != value) { _friendlyName = value; OnPropertyChanged(); } }
        }
        private int _ruleCount;
        public int RuleCount
        {
            get => _ruleCount;
            set
            {
                // Each setter raises only when the value really changes, so rebinding the same
                // value causes no redraw.
                if (_ruleCount != value)
                {
                    _ruleCount = value;
                    OnPropertyChanged();
                    // TotalRuleCount and RuleCountTooltip are computed from this count, so they
                    // are re-announced here; SignerCount does the same.
                    OnPropertyChanged(nameof(TotalRuleCount));
                    OnPropertyChanged(nameof(RuleCountTooltip));
                }
            }
        }
        private int _signerCount;
        public int SignerCount
        {
            get => _signerCount;
            set
            {
                if (_signerCount != value)
                {
                    _signerCount = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TotalRuleCount));
                    OnPropertyChanged(nameof(RuleCountTooltip));
                }
            }
        }

        // The rule count is the sum of file rules and signers. The tooltip
        // breaks the number down so users see where the total came from.
        public int TotalRuleCount => RuleCount + SignerCount;
        /// <summary>
        /// For 1,200 file rules and 3 signers this reads "1,200 file rule(s) + 3 signer(s) = 1,203
        /// total trust element(s)".
        /// </summary>
        public string RuleCountTooltip =>
            $"{RuleCount:N0} file rule(s) + {SignerCount:N0} signer(s) = {TotalRuleCount:N0} total trust element(s)";

        private int _coverageCount;
        /// <summary>
        /// Number of catalogue files this policy allows.
        /// </summary>
        public int CoverageCount
        {
            get => _coverageCount;
            set
            {
                if (_coverageCount != value)
                {
                    _coverageCount = value;
                    OnPropertyChanged();
                    // CoverageDisplay reads this field, so it has to be re-announced whenever the
                    // count changes.
                    OnPropertyChanged(nameof(CoverageDisplay));
                }
            }
        }

        /// <summary>
        /// Percentage of the loaded catalogue this policy allows. Displayed
        /// together with <see cref="CoverageCount"/>.
        /// </summary>
        private double _coveragePercent;
        public double CoveragePercent
        {
            get => _coveragePercent;
            set
            {
                // Changes of 0.01 or less are dropped, which also avoids an exact equality test on
                // doubles; the display rounds to whole percent, so they would not show anyway.
                if (Math.Abs(_coveragePercent - value) > 0.01)
                {
                    _coveragePercent = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(CoverageDisplay));
                }
            }
        }

        /// <summary>
        /// Display string for the Coverage column. Shows the count and
        /// the percentage on one line: "365,851 (95%)". Empty string
        /// while the count is zero.
        /// </summary>
        public string CoverageDisplay =>
            _coverageCount != 0
                ? $"{_coverageCount:N0} ({_coveragePercent:F0}%)"
                : "";

        /// <summary>
        /// Null means no verdict has been recorded yet; for a non-XML source SignedDisplay then
        /// shows "Unknown".
        /// </summary>
        private bool? _binarySignedFromCms;

        /// <summary>
        /// Signed verdict for .cip and .p7b sources; <see cref="IsSignedPolicy"/>
        /// returns it for every source that is not XML.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool? BinarySignedFromCms
        {
            get => _binarySignedFromCms;
            set
            {
                if (_binarySignedFromCms != value)
                {
                    _binarySignedFromCms = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsSignedPolicy));
                    OnPropertyChanged(nameof(SignedDisplay));
                }
            }
        }

        // ── Policy classification, surfaced so the user can see at a
        // glance whether a loaded policy is in Audit mode or is Signed.

        /// <summary>
        /// True if the policy's Rules contain the Audit Mode option. Audit
        /// policies LOG matches but do not block; Enforced policies DO.
        /// Null when no policy is loaded or it has no rules.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool? IsAuditMode
        {
            get
            {
                // A missing or empty rule list gives null rather than false, so ModeDisplay stays
                // blank instead of claiming ENFORCED.
                if (_policyObject?.Rules == null || _policyObject.Rules.Count == 0)
                    return null;
                foreach (var r in _policyObject.Rules)
                {
                    if (r?.Item == OptionType.EnabledAuditMode)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True if the policy is signed. For XML sources the policy counts as
        /// signed unless its rules contain the unsigned-policy option; for
        /// .cip and .p7b sources the value is <see cref="BinarySignedFromCms"/>.
        /// Null when no policy is loaded.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool? IsSignedPolicy
        {
            get
            {
                // The XML branch reads the rules themselves, but the .cip and .p7b branch returns
                // the stored verdict, which still yields null while no policy object is loaded.
                if (_policyObject == null) return null;
                // XML: read the unsigned-policy option from the rules.
                if (string.Equals(Extension, ".xml",
                                  StringComparison.OrdinalIgnoreCase))
                {
                    // An XML policy with no rule list cannot contain the unsigned option, so it
                    // counts as signed.
                    if (_policyObject.Rules == null)
                        return true;
                    foreach (var r in _policyObject.Rules)
                    {
                        if (r?.Item == OptionType.EnabledUnsignedSystemIntegrityPolicy)
                            return false;
                    }
                    return true;
                }
                // .cip and .p7b: use the stored verdict.
                return _binarySignedFromCms;
            }
        }

        // Convenience display strings
        [System.Text.Json.Serialization.JsonIgnore]
        public string ModeDisplay => IsAuditMode switch
        {
            true => "AUDIT",
            false => "ENFORCED",
            null => "",
        };
        /// <summary>
        /// Both SignedDisplay and ModeDisplay are recomputed on every read and have no backing
        /// fields, so their setters only need to raise notifications.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string SignedDisplay => IsSignedPolicy switch
        {
            true => "Signed",
            false => "Unsigned",
            null => "Unknown",
        };

        private SiPolicy? _policyObject;
        /// <summary>
        /// The full parsed policy object, from which the Audit/Enforced and
        /// Signed attributes are read. Excluded from JSON serialization
        /// because it's a runtime object, not session state.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public SiPolicy? PolicyObject
        {
            get => _policyObject;
            set
            {
                // Reference comparison: assigning a freshly parsed but identical policy still
                // refreshes every derived property.
                if (!ReferenceEquals(_policyObject, value))
                {
                    _policyObject = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsAuditMode));
                    OnPropertyChanged(nameof(IsSignedPolicy));
                    OnPropertyChanged(nameof(ModeDisplay));
                    OnPropertyChanged(nameof(SignedDisplay));
                    // IsXmlPolicy depends only on the path, but it is raised here together with
                    // IsEnforcedXmlPolicy so that bindings which read both update at once.
                    OnPropertyChanged(nameof(IsXmlPolicy));
                    OnPropertyChanged(nameof(IsEnforcedXmlPolicy));
                }
            }
        }

        /// <summary>
        /// True for sources that came in as an .xml file.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsXmlPolicy => string.Equals(Extension, ".xml", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True only for an XML policy source whose parsed rules are present
        /// and do not include the Audit Mode option.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsEnforcedXmlPolicy
            => IsXmlPolicy
               && IsAuditMode == false;   // false = parsed and rules don't include AuditMode

        /// <summary>
        /// Change notifications are raised on the thread that calls the setter.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
