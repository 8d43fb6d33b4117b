using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvoza.Models.Agent
{
    public sealed class DeviceControlFacts
    {
        /// <summary>"Running" | "Stopped" | "NotRegistered". Kept separate from
        /// <see cref="DefaultEnforcement"/> (whether unmatched devices are simply allowed) --
        /// a service can be running but still not denying anything if the default enforcement
        /// is Allow, and that distinction is only visible from combining the two.</summary>
        public string? State { get; init; }

        /// <summary>"Allow" | "Deny".</summary>
        public string? DefaultEnforcement { get; init; }

        public IReadOnlyList<DeviceControlGroupFact> Groups { get; init; } = Array.Empty<DeviceControlGroupFact>();
        public IReadOnlyList<DeviceControlRuleFact> Rules { get; init; } = Array.Empty<DeviceControlRuleFact>();

        /// <summary>Recent Device Control events: what was actually denied or allowed, not what the
        /// policy says. Empty when nothing has been recorded.</summary>
        public IReadOnlyList<DeviceControlEventFact> Events { get; init; } = Array.Empty<DeviceControlEventFact>();

        public string? Error { get; init; }
    }

    /// <summary>A named, reusable set of device descriptors that a rule's include/exclude
    /// group points at by <see cref="Id"/>.</summary>
    public sealed class DeviceControlGroupFact
    {
        public string Id { get; init; } = string.Empty;

        /// <summary>"Include" or "Exclude" -- how the rules use this group.</summary>
        public string? MatchType { get; init; }

        public IReadOnlyList<string> Descriptors { get; init; } = Array.Empty<string>();
    }

    public sealed class DeviceControlRuleFact
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public IReadOnlyList<string> IncludedGroupIds { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ExcludedGroupIds { get; init; } = Array.Empty<string>();
        public IReadOnlyList<DeviceControlEntryFact> Entries { get; init; } = Array.Empty<DeviceControlEntryFact>();
    }

    public sealed class DeviceControlEntryFact
    {
        /// <summary>"Allow" | "Deny" | "AuditAllowed" | "AuditDenied".</summary>
        public string Type { get; init; } = string.Empty;

        /// <summary>The raw access mask and, for known masks, a readable name; an unrecognised mask
        /// is reported as is instead of guessed at.</summary>
        public ulong? AccessMask { get; init; }
        public string? AccessMaskDecoded { get; init; }

        public string? Sid { get; init; }

        public string? ComputerSid { get; init; }

        /// <summary>
        /// "Allow", and any type beginning with it, counts as allowing, as does "AuditAllowed".
        /// "AuditDenied" is audit but not allowing, and "Deny" is neither.
        /// </summary>
        public bool IsAllow => Type.StartsWith("Allow", StringComparison.OrdinalIgnoreCase) || Type.Equals("AuditAllowed", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Matches both "AuditAllowed" and "AuditDenied".
        /// </summary>
        public bool IsAudit => Type.StartsWith("Audit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One Device Control event: a device access request and what was granted or denied.</summary>
    public sealed class DeviceControlEventFact
    {
        /// <summary>Local time, copied off the record rather than re-read elsewhere.</summary>
        public DateTime Timestamp { get; init; }

        /// <summary>The device instance a request was made for, e.g. "UMB\UMB\1&amp;1c29fd59&amp;0" --
        /// what identifies which device was involved even when Vid/Pid are blank.</summary>
        public string InstancePathId { get; init; } = string.Empty;

        /// <summary>May be blank, so a consumer needing a vendor match has to fall back to
        /// <see cref="InstancePathId"/> rather than assuming these are always populated.</summary>
        public string Vid { get; init; } = string.Empty;
        public string Pid { get; init; } = string.Empty;

        /// <summary>The access granted and the access denied for the request.</summary>
        public string GrantedAccess { get; init; } = string.Empty;
        public string DeniedAccess { get; init; } = string.Empty;

        /// <summary>
        /// Any non-blank DeniedAccess counts as denied, even if some access was also granted.
        /// </summary>
        public bool WasDenied => !string.IsNullOrWhiteSpace(DeniedAccess);

        /// <summary>"Vid_Pid" when both resolved, otherwise the instance path -- a consumer rendering
        /// a short label never has to know which field a given event happened to populate.</summary>
        public string DeviceKey => string.IsNullOrWhiteSpace(Vid) || string.IsNullOrWhiteSpace(Pid)
            ? InstancePathId
            : Vid + "_" + Pid;
    }

    public sealed class FirewallFacts
    {
        public IReadOnlyList<FirewallProfileFact> Profiles { get; init; } = Array.Empty<FirewallProfileFact>();

        /// <summary>Recent Security log drop events (5157 blocked connection attempts).</summary>
        public int RecentDropCount { get; init; }

        public string? Error { get; init; }
    }

    public sealed class FirewallProfileFact
    {
        public string Profile { get; init; } = string.Empty;

        /// <summary>Null when the profile's state could not be read -- deliberately distinct
        /// from a profile that genuinely reports Enabled=False, so the agent never tells the
        /// user Domain is "disabled" on the strength of a failed query.</summary>
        public bool? Enabled { get; init; }

        public string? InboundAction { get; init; }
        public string? OutboundAction { get; init; }
    }

    public sealed class ComplianceFacts
    {
        public string PolicyName { get; init; } = string.Empty;
        public int TotalItems { get; init; }
        public int CompliantItems { get; init; }
        /// <summary>
        /// Stored as read, not derived from CompliantItems/TotalItems, so the two may disagree.
        /// </summary>
        public double Percentage { get; init; }

        /// <summary>STIG items examined -- stored separately from <see cref="TotalItems"/>
        /// so a consumer that counts STIG rules can say so specifically.</summary>
        public int StigTotal { get; init; }
        public int StigCompliant { get; init; }
        public double StigPercentage { get; init; }
        public IReadOnlyList<ComplianceFailureFact> Failures { get; init; } = Array.Empty<ComplianceFailureFact>();
        public string? Error { get; init; }
    }

    public sealed class ComplianceFailureFact
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string? Expected { get; init; }
        public string? Actual { get; init; }

        /// <summary>True for a STIG rule rather than a CIS one.</summary>
        public bool IsStig { get; init; }
    }

    /// <summary>A source cited for an answer.</summary>
    public sealed class AgentCitation
    {
        public string Label { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public string? Detail { get; init; }

        /// <summary>A real external reference rather than a pointer back to tool output Dalvoza
        /// already produces itself -- null for the ordinary in-app citations, which carry no link and are not clickable at all.</summary>
        public string? Url { get; init; }

        public bool IsExternal => !string.IsNullOrWhiteSpace(Url);
    }

    public sealed class AgentToolCall
    {
        /// <summary>The tool's own name -- what the registry dispatches on (snake_case).</summary>
        public string ToolName { get; init; } = string.Empty;

        /// <summary>Plain-English purpose for the reasoning trail's expander line.</summary>
        public string Description { get; init; } = string.Empty;

        public string Summary { get; init; } = string.Empty;
        public IReadOnlyDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>();
        public string Result { get; init; } = string.Empty;

        /// <summary>The turn's actual sentence for this tool, captured when the tool finished.</summary>
        public string? Answer { get; init; }

        public IReadOnlyList<AgentCitation> Citations { get; init; } = Array.Empty<AgentCitation>();
        public TimeSpan Duration { get; init; }
        /// <summary>
        /// Defaults to true, so a call recorded without an outcome counts as successful.
        /// </summary>
        public bool Succeeded { get; init; } = true;
        public string? Error { get; init; }

        /// <summary>True when the tool ran fine but had nothing to flag.</summary>
        public bool NoFindings { get; init; }

        /// <summary>Named quantities this tool observed (e.g. <c>"critical_events"</c> → count read
        /// from its own output).</summary>
        public IReadOnlyDictionary<string, double> Signals { get; init; } = new Dictionary<string, double>();

        /// <summary>Check mark for a tool that ran, a cross when the run failed.</summary>
        public string StatusGlyph => !Succeeded ? "✕" : "✓";
    }

    /// <summary>A named grouping of starter prompts shown in the empty state.</summary>
    public sealed class PromptCategory
    {
        public string Name { get; init; } = string.Empty;
        public string Icon { get; init; } = "Chat24";
        public string Description { get; init; } = string.Empty;
        public IReadOnlyList<string> Prompts { get; init; } = Array.Empty<string>();

        /// <summary>False hides this category from the empty-state starters panel without deleting it.</summary>
        public bool ShowInStarters { get; init; } = true;
    }

    /// <summary>One turn of the conversation: what the user asked or what the assistant answered,
    /// with the tool calls behind it.</summary>
    public sealed class AgentMessage : System.ComponentModel.INotifyPropertyChanged
    {
        private string _content = string.Empty;
        private string _fullContent = string.Empty;
        private bool _isNoteOpen;
        private bool _isTranscriptOpen;
        private bool _isStreaming;

        public AgentRole Role { get; init; }
        public string Content { get => _content; set { if (_content == value) return; _content = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasContent)); OnPropertyChanged(nameof(IsThinking)); OnPropertyChanged(nameof(CanExpand)); } }
        /// <summary>
        /// Falls back to Content while no separate full text has been set, so readers always get
        /// some text.
        /// </summary>
        public string FullContent { get => string.IsNullOrEmpty(_fullContent) ? _content : _fullContent; set { if (_fullContent == value) return; _fullContent = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanExpand)); } }
        /// <summary>
        /// Only assistant turns with visible content can expand, and only when there is more to
        /// show: a separate full text or tool calls. The change notifications for Content,
        /// FullContent and ToolCalls must keep raising this.
        /// </summary>
        public bool CanExpand => IsAssistant && !string.IsNullOrWhiteSpace(_content) && (!string.IsNullOrEmpty(_fullContent) || ToolCalls.Count > 0);
        public bool HasContent => !string.IsNullOrWhiteSpace(_content);

        /// <summary>True when the turn has a <see cref="Headline"/> to collapse under; otherwise its
        /// content shows plainly (<see cref="ShowPlainContent"/>).</summary>
        public bool IsCollapsible => !string.IsNullOrWhiteSpace(Headline);
        public bool ShowPlainContent => !IsCollapsible;

        /// <summary>The headline's click-to-read note, independent of the tools transcript below it -- both can be open at once.</summary>
        public bool IsNoteOpen { get => _isNoteOpen; set { if (_isNoteOpen == value) return; _isNoteOpen = value; OnPropertyChanged(); } }

        /// <summary>Count-and-status across this turn's tool transcript without opening it -- "Read 5 sources - 1 could not be read".</summary>
        public string ToolTranscriptSummary
        {
            get
            {
                var total = ToolCalls.Count;
                if (total == 0) return string.Empty;
                var noun = total == 1 ? "source" : "sources";
                var failed = ToolCalls.Count(c => !c.Succeeded);
                // With 5 calls and 1 failure this reads "Read 5 sources - 1 could not be read"; a
                // single call uses "source".
                return failed == 0 ? $"Read {total} {noun}" : $"Read {total} {noun} - {failed} could not be read";
            }
        }

        public bool IsTranscriptOpen
        {
            get => _isTranscriptOpen;
            set
            {
                if (_isTranscriptOpen == value) return;
                _isTranscriptOpen = value;
                OnPropertyChanged();
            }
        }

        public bool IsStreaming
        {
            get => _isStreaming;
            set
            {
                if (_isStreaming == value) return;
                _isStreaming = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsThinking));
                // The transcript opens while a turn is forming and shuts once it lands.
                IsTranscriptOpen = value;
            }
        }

        /// <summary>Streaming with nothing printed yet.</summary>
        public bool IsThinking => _isStreaming && !HasContent;
        public bool IsUser => Role == AgentRole.User;
        public bool IsAssistant => Role == AgentRole.Assistant;
        public bool HasToolCalls => ToolCalls.Count > 0;
        public bool HasCitations => Citations.Count > 0;

        public bool HasFollowUps => SuggestedFollowUps.Count > 0;
        /// <summary>
        /// TimestampUtc is stored in UTC and is converted to local time only for display.
        /// </summary>
        public string TimestampDisplay => TimestampUtc.ToLocalTime().ToString("HH:mm");

        public string Headline { get; init; } = string.Empty;
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
        public System.Collections.ObjectModel.ObservableCollection<AgentToolCall> ToolCalls { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<AgentCitation> Citations { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<string> SuggestedFollowUps { get; } = new();

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public AgentMessage()
        {
            // These collections are get-only and never replaced, so handlers attached once in the
            // constructor keep the derived flags in step for the message's lifetime.
            ToolCalls.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasToolCalls)); OnPropertyChanged(nameof(ToolTranscriptSummary)); OnPropertyChanged(nameof(CanExpand)); };
            Citations.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasCitations));
            SuggestedFollowUps.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasFollowUps));
        }
    }
}
