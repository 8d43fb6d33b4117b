/*
 * Backs an AI chat panel that can talk either to a cloud chat-completion service or to an
 * on-device analyzer, using security data pulled from the main view-model.
 * InitializeServiceFromConfigAsync loads stored settings, resolves an API key or bearer token and
 * builds _service; _service being null disables every cloud command through the CanExecute
 * predicates. The analysis commands turn the main view-model's state into JSON snapshots, stack
 * them with a persona prompt, the local analyzer's findings and retrieved knowledge-base text, and
 * stream the reply into a bubble in Messages. IsBusy, InputText and SelectedPrompt each re-raise
 * CanExecute for the commands on change, so that flag is what serialises one request at a time.
 * Local Insights runs LocalInsightEngine over a LocalInsightInput built from the same data plus
 * cached Defender threat history.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Diagnostics;
using Dalvoza.Models;
using Dalvoza.Services;

namespace Dalvoza
{
    /// <summary>
    /// AI tab view-model — infinite-bar UX.
    ///
    /// Connection lifecycle:
    ///   1. App launch      — silent Entra acquire (if a cached account exists).
    ///   2. App open        — silent acquire (if cached).
    ///   3. Manual button   — <see cref="ConnectInteractiveAsync"/> with WAM picker (allow fallback).
    ///   4. Expiring/expired — silent renew when MSAL knows the account; otherwise the user
    ///      is prompted to click Connect again.
    /// </summary>
    public sealed class AiAnalysisViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Chat client built by InitializeServiceFromConfigAsync; null until an endpoint plus a key
        /// or bearer token resolves, and reset to null when a bearer token or key cannot be
        /// obtained. Send, Analyze, Summarize and the cloud prompts all test it in CanExecute, so
        /// it is the switch that enables the cloud side.
        /// </summary>
        private AiFeedbackService? _service;
        /// <summary>
        /// Source of every workstation fact fed to the prompts and the local analyzer. It may be
        /// null: the snapshot builders then fall back to "Unknown", zero or empty lists, and the
        /// commands that need it stay disabled.
        /// </summary>
        private readonly MainViewModel? _main;
        private bool _isBusy;
        /// <summary>
        /// Exists only while ConnectInteractiveAsync is running; its presence is what enables
        /// CancelConnectCommand, and that method's finally block clears it again.
        /// </summary>
        private CancellationTokenSource? _authCts;
        private PromptOption? _selectedPrompt;
        /// <summary>
        /// Defaults to false, so the local-engine surface is the one shown first.
        /// </summary>
        private bool _useOpenAi;
        /// <summary>
        /// Backing field for LocalReport; written both by Local Insights runs and, as a side
        /// effect, by BuildLocalFindingsContext during cloud prompts.
        /// </summary>
        private LocalInsightReport? _lastLocalReport;

        // Cached threat history. Local Insights is on the user's fast path; the
        // Defender Operational log read can take a few seconds, so we cache the result
        // here and reuse it on subsequent Local Analysis runs.
        private DefenderThreatHistory? _threatHistory;

        /// <summary>
        /// Exposes the current client to the rest of the assembly; it is null whenever the cloud
        /// side is not connected.
        /// </summary>
        internal AiFeedbackService? FeedbackService => _service;

        /// <summary>
        /// Conversation history bound to the chat view. Roles are the plain strings "system",
        /// "user" and "assistant". SendAsync and SummarizeAllAsync replay this list to the model,
        /// so system notes and the facts JSON stored here travel with later questions. The first
        /// system message whose text starts with '{' serves as the single facts slot (see
        /// UpsertSystemFactsMessage).
        /// </summary>
        public ObservableCollection<ChatMessage> Messages { get; } = new();
        /// <summary>
        /// Filled by PopulateBuiltInPrompts in the constructor and shown as the prompt picker's
        /// items.
        /// </summary>
        public ObservableCollection<PromptOption> BuiltInPrompts { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Most command predicates test IsBusy, so the setter re-raises CanExecute for all of them;
        /// setting it true greys out the buttons for the whole request and the finally blocks set
        /// it back.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                OnPropertyChanged();
                RaiseAllCommandCanExecutes();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument; dependent properties are raised by passing nameof explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private string _inputText = "";
        /// <summary>
        /// SendCommand is enabled only for non-blank text, so every change re-raises CanExecute;
        /// SendAsync clears it after capturing the text, which disables Send again until the user
        /// types.
        /// </summary>
        public string InputText
        {
            get => _inputText;
            set
            {
                _inputText = value;
                OnPropertyChanged();
                RaiseAllCommandCanExecutes();
            }
        }

        private string _statusMessage = "Ready";
        /// <summary>
        /// Single-line status shown next to the chat; each operation overwrites it at its start and
        /// end, so it reflects only the most recent step.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        private string _protectedKeyStatusMessage = "";
        /// <summary>
        /// Describes where the API key came from (Key Vault, protected storage, Entra) after each
        /// configuration load; empty until the first load reaches the key-mode switch.
        /// </summary>
        public string ProtectedKeyStatusMessage
        {
            get => _protectedKeyStatusMessage;
            private set
            {
                _protectedKeyStatusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The commands are assigned once in the constructor; RaiseAllCommandCanExecutes casts them
        /// back to RelayCommand to refresh their enabled state.
        /// </summary>
        public ICommand SendCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand AnalyzeFactsCommand { get; }
        public ICommand SummarizeAllCommand { get; }
        public ICommand OpenSettingsCommand { get; }
        public ICommand ConnectCommand { get; }
        public ICommand CancelConnectCommand { get; }
        public ICommand RunSelectedPromptCommand { get; }

        /// <summary>
        /// RunSelectedPromptCommand's predicate looks at the selected prompt's Kind, so changing
        /// the selection re-raises CanExecute.
        /// </summary>
        public PromptOption? SelectedPrompt
        {
            get => _selectedPrompt;
            set
            {
                _selectedPrompt = value;
                OnPropertyChanged();
                RaiseAllCommandCanExecutes();
            }
        }

        /// <summary>
        /// Tab surface selector. <c>true</c> = Microsoft Foundry (Azure OpenAI — requires endpoint + key).
        /// <c>false</c> = Dalvoza AI Local inference engine (runs in-process on the device).
        /// </summary>
        public bool UseOpenAi
        {
            get => _useOpenAi;
            set
            {
                // Skipping equal values avoids re-raising the three dependent properties and
                // making the view swap panels for no change.
                if (_useOpenAi == value) return;
                _useOpenAi = value;
                OnPropertyChanged();
                // ShowAgentSurface, ShowOpenAiSurface and SurfaceDescription are computed from
                // _useOpenAi, so they are raised here explicitly.
                OnPropertyChanged(nameof(ShowAgentSurface));
                OnPropertyChanged(nameof(ShowOpenAiSurface));
                OnPropertyChanged(nameof(SurfaceDescription));
            }
        }

        /// <summary>True when the Dalvoza local engine panel is the visible surface.</summary>
        public bool ShowAgentSurface => !_useOpenAi;

        /// <summary>True when the Microsoft Foundry panel is the visible surface.</summary>
        public bool ShowOpenAiSurface => _useOpenAi;

        /// <summary>
        /// Text shown under the surface selector; it follows _useOpenAi and has no setter of its
        /// own.
        /// </summary>
        public string SurfaceDescription => _useOpenAi
            ? "Microsoft Foundry - requires a configured endpoint and credentials."
            : "Dalvoza AI - runs on this device. No endpoint or key required.";

        /// <summary>
        /// The optional MainViewModel supplies the workstation data; with null, only chat and
        /// settings actions can become available.
        /// </summary>
        public AiAnalysisViewModel(MainViewModel? main = null)
        {
            _main = main;

            // Starts a silent configuration load without awaiting it, before the commands below
            // exist. RaiseAllCommandCanExecutes uses null-conditional calls, so if the load
            // reaches it before the commands are assigned nothing throws; a later call refreshes
            // them.
            _ = InitializeServiceFromConfigAsync(allowInteractive: false, CancellationToken.None);

            // The async lambda awaits SendAsync; the predicate CanSend needs a connected service,
            // non-blank input and no request running.
            SendCommand = new RelayCommand(async _ => await SendAsync(), _ => CanSend());
            // Clearing removes the facts JSON slot too, so the next chat turn carries no snapshot
            // until Analyze, Summarize or a prompt upserts one; the "History cleared." note itself
            // becomes part of the replayed history.
            ClearCommand = new RelayCommand(_ =>
            {
                Messages.Clear();
                Messages.Add(new ChatMessage("system", "History cleared."));
            }, _ => !IsBusy);
            // AnalyzeFactsAsync also returns early when _main is null, even though this predicate
            // only checks the service.
            AnalyzeFactsCommand = new RelayCommand(async _ => await AnalyzeFactsAsync(), _ => !IsBusy && _service != null);
            // Summarize All needs both the cloud client and the main view-model, because it
            // refreshes and reads _main before calling the model.
            SummarizeAllCommand = new RelayCommand(async _ => await SummarizeAllAsync(), _ => !IsBusy && _service != null && _main != null);
            OpenSettingsCommand = new RelayCommand(_ => OpenAiSettings(), _ => !IsBusy);
            // Connect is allowed whenever no request is running, including when a service already
            // exists; a new connect rebuilds it from the current configuration.
            ConnectCommand = new RelayCommand(async _ => await ConnectInteractiveAsync(), _ => !IsBusy);
            // Enabled only while an interactive sign-in is running, since CancelAuth acts on
            // _authCts.
            CancelConnectCommand = new RelayCommand(_ => CancelAuth(), _ => _authCts != null);
            // The LocalInsights kind runs without the cloud client, so for that kind the predicate
            // drops the _service requirement; every other kind needs a connected service and a
            // main view-model.
            RunSelectedPromptCommand = new RelayCommand(
                async _ => await RunSelectedPromptAsync(),
                _ => !IsBusy && _main != null && SelectedPrompt != null &&
                     (SelectedPrompt.Kind == PromptKind.LocalInsights || _service != null));

            // Runs last so that setting SelectedPrompt inside it can refresh commands that already
            // exist.
            PopulateBuiltInPrompts();
        }

        // ──────────────────────────────────────────────────────────────
        // Connection lifecycle
        // ──────────────────────────────────────────────────────────────

        private async Task InitializeServiceFromConfigAsync(bool allowInteractive, CancellationToken ct)
        {
            // allowInteractive separates a silent start-up or post-settings reload from the
            // Connect button, which may show a sign-in prompt.
            StatusMessage = allowInteractive ? "Connecting..." : "Loading AI configuration (silent)...";
            // Settings are re-read on every call, so changes saved in the settings window take
            // effect on the next load.
            var config = AiConfigStorage.Load();

            string? resolvedKey;
            try
            {
                // The key is resolved first for every key mode; for Entra mode it is still read
                // but the bearer token acquired below takes precedence when building the service.
                resolvedKey = await AiConfigStorage.ResolveApiKeyAsync(config, allowInteractive, ct);
            }
            catch (OperationCanceledException)
            {
                // On cancellation or failure this method returns before touching _service, so a
                // previously built client stays in place and the command states are not re-raised.
                Messages.Add(new ChatMessage("system", "Authentication interrupted."));
                StatusMessage = "Authentication interrupted";
                return;
            }
            catch (Exception ex)
            {
                Messages.Add(new ChatMessage("system", $"Authentication failed: {ex.Message}"));
                StatusMessage = "Auth error";
                return;
            }

            // Friendly status for the current key source
            string keyStatusMsg = config.KeyMode switch
            {
                AiKeyStorageMode.AzureKeyVault =>
                    resolvedKey != null
                        ? "Key Vault: key resolved"
                        : (allowInteractive ? "Key Vault: unresolved (login may be required)" : "Key Vault: unresolved (click Connect)"),
                AiKeyStorageMode.DpapiUser or AiKeyStorageMode.DpapiMachine =>
                    resolvedKey != null ? "Protected key: loaded" : "Protected key: not found",
                AiKeyStorageMode.EntraSignIn => "Entra sign-in: token acquired at request time",
                _ => "Key source: unknown mode"
            };
            // Example: Key Vault mode with no key on a silent load shows "Key Vault: unresolved
            // (click Connect)", while the same failure on the Connect button says a login may be
            // required.
            ProtectedKeyStatusMessage = keyStatusMsg;

            var endpoint = config.Endpoint;
            var deployment = config.Deployment;
            // Stays null for every key mode except Entra sign-in, and a null bearer makes the
            // service fall back to API-key authentication below.
            string? bearer = null;

            // Entra mode authenticates with a bearer token instead of a key; only cancellation is
            // caught here, so the interrupted message matches the key step above.
            if (config.KeyMode == AiKeyStorageMode.EntraSignIn)
            {
                try
                {
                    bearer = await AiConfigStorage.AcquireBearerTokenAsync(config, allowInteractive, ct);
                }
                catch (OperationCanceledException)
                {
                    Messages.Add(new ChatMessage("system", "Authentication interrupted."));
                    StatusMessage = "Authentication interrupted";
                    return;
                }

                // No token means no usable client in this mode, so the old service is dropped
                // rather than kept.
                if (string.IsNullOrEmpty(bearer))
                {
                    _service = null;
                    // Silent path with no cache → show a "click Connect" hint. Interactive path
                    // → surface the LastBearerError so the user knows what actually failed.
                    if (!allowInteractive)
                    {
                        // The text search keeps repeated silent loads (start-up, after each
                        // settings dialog) from stacking the same hint in the chat.
                        if (!Messages.Any(m => m.Role == "system" && m.Content.Contains("Click Connect to sign in")))
                            Messages.Add(new ChatMessage("system", "Entra sign-in mode. Click Connect to sign in with your Entra account. Subsequent launches are silent while the token cache stays valid."));
                        StatusMessage = "Click Connect to sign in";
                    }
                    else
                    {
                        // The interactive path reports the last recorded token error, falling back
                        // to "(no details)" when none was stored.
                        var err = AiConfigStorage.LastBearerError ?? "(no details)";
                        Messages.Add(new ChatMessage("system",
                            "Entra sign-in: unable to acquire a token for Microsoft Foundry.\n" +
                            $"Reason: {err}\n\n" +
                            "Troubleshooting:\n" +
                            "  • The signed-in identity needs the 'Cognitive Services OpenAI User' role on the Microsoft Foundry resource.\n" +
                            "  • Wrong account cached? Use AI Settings → Reset AI Sign-in to force a new picker.\n" +
                            "  • Wrong tenant? Set AiTenantId under HKLM\\SOFTWARE\\Policies\\Dalvoza."));
                        StatusMessage = "Entra sign-in: token unavailable";
                    }
                    // Needed here because this early return skips the refresh at the end of the
                    // method, and _service just became null.
                    RaiseAllCommandCanExecutes();
                    return;
                }
            }

            // A null key becomes an empty string so the checks below can treat "missing" and
            // "empty" the same way.
            var key = resolvedKey ?? "";

            // Requires an endpoint plus either a non-blank key or a token. Example: Entra mode
            // with a token and endpoint builds a bearer client; key mode with endpoint but a blank
            // key falls to the missing-configuration branch.
            if (!string.IsNullOrWhiteSpace(endpoint) &&
                (!string.IsNullOrWhiteSpace(key) || !string.IsNullOrEmpty(bearer)))
            {
                _service = !string.IsNullOrEmpty(bearer)
                    ? new AiFeedbackService(endpoint.TrimEnd('/'), deployment, bearer!, useBearer: true)
                    : new AiFeedbackService(endpoint.TrimEnd('/'), deployment, key);

                // Searched by text so reconnecting does not add a second ready banner.
                if (!Messages.Any(m => m.Role == "system" && m.Content.Contains("AI chat ready")))
                    Messages.Add(new ChatMessage("system", "AI chat ready. Use 'Summarize All' for a complete risk review."));
                StatusMessage = "Ready";
            }
            else
            {
                // Clearing the client here disables all cloud commands once CanExecute is
                // re-raised at the end.
                _service = null;
                if (!Messages.Any(m => m.Role == "system" && m.Content.Contains("endpoint/key missing")))
                {
                    var keyVaultHint = "";
                    // The Key Vault detail is added only in that mode and only when a Key Vault
                    // error was recorded, so other modes get the plain missing-configuration
                    // message.
                    if (config.KeyMode == AiKeyStorageMode.AzureKeyVault && !string.IsNullOrWhiteSpace(AiConfigStorage.LastKeyVaultError))
                    {
                        keyVaultHint = "\n\nKey Vault error: " + AiConfigStorage.LastKeyVaultError +
                                       "\n\nCommon fix: AiKeyVaultUrl should be the vault root (https://<vault>.vault.azure.net/), " +
                                       "AiKeyVaultSecretName is just the secret name (not the full URL or version), " +
                                       "AiKeyVaultSecretVersion is optional.";
                    }
                    // Deduplicated on the "endpoint/key missing" fragment contained in this
                    // message, so the check above matches it on later loads.
                    Messages.Add(new ChatMessage("system", "Microsoft Foundry endpoint/key missing or unresolved. Open AI Settings then click Connect." + keyVaultHint));
                }
                StatusMessage = "Missing configuration";
            }
            // Refreshes every command after _service may have changed from null to a client or
            // back.
            RaiseAllCommandCanExecutes();
        }

        /// <summary>
        /// The Connect button's handler: runs the interactive configuration load under a two-minute
        /// deadline that CancelConnectCommand can cut short.
        /// </summary>
        public async Task ConnectInteractiveAsync()
        {
            // A second click while busy is ignored; CancelAuth then cancels any token source still
            // left over before a new one is created.
            if (IsBusy) return;
            CancelAuth();

            // The timeout cancels the token by itself after two minutes, which the finally block
            // reports the same way as a user cancel.
            _authCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // Raised before IsBusy is set so CancelConnectCommand sees the new token source and
            // becomes enabled.
            RaiseAllCommandCanExecutes();

            try
            {
                IsBusy = true;
                // Everything the load does with the status text and messages happens inside this
                // await, so the finally block sees its final status.
                await InitializeServiceFromConfigAsync(allowInteractive: true, _authCts.Token);
            }
            finally
            {
                IsBusy = false;
                // The cancellation flag stays readable after the load returns, which is how a
                // timeout or Cancel click is told apart from a normal finish.
                if (_authCts != null && _authCts.IsCancellationRequested)
                {
                    // Keeps the load's own "interrupted" wording if it already reported one;
                    // otherwise replaces the status with a generic cancel notice.
                    StatusMessage = StatusMessage.Contains("interrupted") ? StatusMessage : "Authentication canceled";
                }
                // Dropping the source disables CancelConnectCommand on the refresh that follows.
                _authCts = null;
                RaiseAllCommandCanExecutes();
            }
        }

        /// <summary>
        /// Signals cancellation only; it does not null or dispose the source, which
        /// ConnectInteractiveAsync does in its finally block. Calling it with no source or an
        /// already cancelled one does nothing.
        /// </summary>
        private void CancelAuth()
        {
            if (_authCts == null) return;
            if (! _authCts.IsCancellationRequested)
                _authCts.Cancel();
        }

        /// <summary>
        /// Opens the settings dialog modally, then reloads configuration silently once it closes so
        /// new values apply without clicking Connect.
        /// </summary>
        private void OpenAiSettings()
        {
            try
            {
                var window = new AiSettingsWindow { Owner = System.Windows.Application.Current?.MainWindow };
                // ShowDialog blocks until the window closes, so the reload below reads whatever
                // was saved there.
                window.ShowDialog();
                // Not awaited; the reload reports its own outcome through the status text and chat
                // messages.
                _ = InitializeServiceFromConfigAsync(false, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Failures opening the dialog are reported in the chat instead of propagating out
                // of the command.
                Messages.Add(new ChatMessage("system", $"Failed to open AI Settings: {ex.Message}"));
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Send / Analyze / Summarize
        // ──────────────────────────────────────────────────────────────

        private bool CanSend() => !IsBusy && _service != null && !string.IsNullOrWhiteSpace(InputText);

        /// <summary>
        /// Free-text chat turn: appends the user's message, replays the whole history plus fresh
        /// grounding, and streams the model's answer into a new bubble.
        /// </summary>
        private async Task SendAsync()
        {
            // Re-checked because the command can be executed directly, not only through an enabled
            // button.
            if (!CanSend()) return;
            IsBusy = true;
            try
            {
                StatusMessage = "Sending...";
                // Captured before InputText is cleared below, so the user message and the
                // grounding query use the typed text.
                var userText = InputText;
                Messages.Add(new ChatMessage("user", userText));

                // The request carries the full history, including system notes and the facts JSON;
                // messages with empty content are dropped, which excludes a reply bubble that
                // received no text.
                var call = Messages
                    .Where(m => m.Content.Length > 0)
                    .Select(m => (m.Role, m.Content))
                    .ToList();

                // Inject retrieved diagnostic knowledge — transient, not stored in Messages.
                var grounding = BuildGrounding(userText);
                // Inserted at index 0 so the retrieved knowledge comes before the conversation; it
                // is rebuilt from the latest question on every turn and never stored in Messages.
                if (!string.IsNullOrWhiteSpace(grounding))
                    call.Insert(0, ("system", grounding));

                // Cleared before the await so the box empties while the reply streams; the setter
                // also disables Send until new text is typed.
                InputText = "";
                // StreamAssistantReplyAsync adds the assistant bubble itself; a failure after the
                // first token reaches the catch below, which adds a separate error message.
                await StreamAssistantReplyAsync(call, maxTokens: 900);
                StatusMessage = "OK";
            }
            catch (Exception ex)
            {
                // Errors are shown as assistant messages so they appear inline in the
                // conversation.
                Messages.Add(new ChatMessage("assistant", $"Error: {ex.Message}"));
                StatusMessage = "Error";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// One-click posture review: builds the basic snapshot, stores it in the facts slot, and
        /// streams a structured review using the analyst persona.
        /// </summary>
        private async Task AnalyzeFactsAsync()
        {
            if (_service == null || _main == null) return;
            IsBusy = true;
            try
            {
                StatusMessage = "Analyzing MDE / workstation facts...";
                // The same snapshot QuickTriage uses; storing it with UpsertSystemFactsMessage
                // means follow-up chat questions can refer to it.
                var basicJson = BuildBasicFactsSnapshotJson();
                UpsertSystemFactsMessage(basicJson);

                // System prompt defines the analyst persona (what to check, how to phrase).
                // The local analyzer's findings are added as their own system line when
                // available; the prompt still works without them.
                var call = new System.Collections.Generic.List<(string Role, string Content)>
                {
                    ("system", AnalysisSystemPrompt())
                };
                // Running the local analyzer here also replaces LocalReport, so the Local Insights
                // panel is refreshed by a cloud analysis too.
                var localKbBlock = BuildLocalFindingsContext();
                if (!string.IsNullOrWhiteSpace(localKbBlock))
                    call.Add(("system", localKbBlock));

                // Retrieved diagnostic knowledge — appended after the local findings, matched
                // against the posture snapshot and the findings block.
                var grounding = BuildGrounding(basicJson + "\n" + localKbBlock);
                // The grounding query is the snapshot plus the local findings, so retrieved
                // entries match what was actually found on the machine.
                if (!string.IsNullOrWhiteSpace(grounding))
                    call.Add(("system", grounding));

                // The snapshot goes after the instruction blocks and before the user turn, which
                // is the "WORKSTATION_SNAPSHOT JSON above" that AnalysisUserPrompt refers to.
                call.Add(("system", "WORKSTATION_SNAPSHOT (JSON):\n" + basicJson));
                call.Add(("user", AnalysisUserPrompt()));
                // 900 is the completion token cap passed to the service for this review.
                await StreamAssistantReplyAsync(call, maxTokens: 900);
                StatusMessage = "Analysis complete";
            }
            catch (Exception ex)
            {
                Messages.Add(new ChatMessage("assistant", $"Error: {ex.Message}"));
                StatusMessage = "Error";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Shared persona for Analyze and the QuickTriage prompt (and the default branch of
        /// BuildPromptPayload); the headings it defines are what the Markdown reply is expected to
        /// contain.
        /// </summary>
        private static string AnalysisSystemPrompt() =>
            @"You are a senior Microsoft Defender for Endpoint (MDE) analyst reviewing a single Windows workstation.
Your job: read the JSON snapshot the user supplies and produce a concise, actionable configuration & posture review.

Priorities (in order):
1. Security-critical gaps: Real-Time Protection off/degraded, Tamper Protection off, Cloud Protection off,
   PUA / Network Protection / ASR misconfigured, SmartAppControl off, DeviceControl unmanaged.
2. Freshness: signature age > 24h, engine/platform behind latest baselines, missed quick/full scans > 7d.
3. Coverage: Sample Submission set to 'Never', IOAV / OnAccess disabled, running mode not 'Normal'.
4. Policy hygiene: 0 policies loaded when device is Intune/GPO managed, WDAC absent on high-risk device,
   MDE service errors / recent Defender error logs.
5. Compliance: non-compliant items and overall percentage below 90%.

Rules:
- Treat 'Unknown' as missing data - call it out but do NOT invent facts.
- Prefer concrete Windows terms (Get-MpPreference, Set-MpPreference, Intune Settings Catalog names).
- No filler, no marketing language, no restating the JSON.
- Reference exact field names when calling out a value.
- Recommend the exact PowerShell / Intune setting name to fix each finding.

Output format (Markdown, in this order, using these exact headings):
### Summary
One or two sentences. Overall posture verdict: Good / Fair / At Risk / Critical + one-line rationale.

### Critical Findings
Bulleted. Each bullet: **Field** - issue - impact. Skip section if empty.

### Warnings
Bulleted. Same shape. Skip section if empty.

### Recommendations
Numbered. Each item: what to do + exact PowerShell command OR Intune setting name. Group related fixes.

### Data Gaps
Bulleted list of Unknown / missing fields worth collecting next. Skip section if empty.

Length: keep the entire response under 3200 characters. Prefer terse bullets over prose.";

        /// <summary>
        /// Kept short because the format lives in the system prompt; it only points the model at
        /// the labelled snapshot block.
        /// </summary>
        private static string AnalysisUserPrompt() =>
            @"Analyze the WORKSTATION_SNAPSHOT JSON above. Produce the review per the format the system message defined.
Do not repeat the JSON. Do not include headings that would be empty.";

        /// <summary>
        /// Keeps at most one snapshot in the history through this method: the first system message
        /// starting with '{' is replaced in place, otherwise the JSON is inserted at index 0 ahead
        /// of everything else. Example: after Analyze, a Deep AV prompt replaces the basic snapshot
        /// rather than adding a second one. Blank JSON leaves the history untouched.
        /// </summary>
        private void UpsertSystemFactsMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            // Detection relies on the serialized JSON starting with '{'; the other system messages
            // written by this class are plain text, so they are not matched.
            var existingSystemJson = Messages.FirstOrDefault(m => m.Role == "system" && m.Content.Length > 0 && m.Content[0] == '{');
            if (existingSystemJson != null)
            {
                var idx = Messages.IndexOf(existingSystemJson);
                // Index assignment raises a Replace change on the ObservableCollection, so the
                // bound list updates that one row.
                Messages[idx] = new ChatMessage("system", json);
            }
            else
            {
                Messages.Insert(0, new ChatMessage("system", json));
            }
        }

        /// <summary>
        /// Compact posture snapshot used by Analyze, QuickTriage, PlainEnglish and
        /// RemediationTicket. Missing strings become "Unknown", signature and scan ages stay null
        /// in the JSON, and collection counts fall back to 0.
        /// </summary>
        private string BuildBasicFactsSnapshotJson()
        {
            // Null when the main view-model or its status is missing; each field then falls back
            // independently.
            var status = _main?.DefenderStatus;
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                realTimeProtection = status?.RealTimeProtection ?? "Unknown",
                cloudProtection = status?.CloudProtection ?? "Unknown",
                tamperProtection = status?.TamperProtectionDisplay ?? "Unknown",
                sampleSubmission = status?.SampleSubmission ?? "Unknown",
                ioav = status?.IoavProtection ?? "Unknown",
                onAccess = status?.OnAccessProtection ?? "Unknown",
                smartAppControl = status?.SmartAppControl ?? "Unknown",
                platformVersion = status?.AMProductVersion ?? "Unknown",
                engineVersion = status?.AMEngineVersion ?? "Unknown",
                runningMode = status?.AMRunningMode ?? "Unknown",
                antivirusSignatureAge = status?.AntivirusSignatureAge,
                antispywareSignatureAge = status?.AntispywareSignatureAge,
                fullScanAgeDays = status?.FullScanAgeDays,
                quickScanAgeDays = status?.QuickScanAgeDays,
                deviceControlDefaultEnforcement = status?.DeviceControlDefaultEnforcement ?? "Unknown",
                deviceControlState = status?.DeviceControlState ?? "Unknown",
                defenderPolicies = _main?.DefenderPolicies?.Count ?? 0,
                policyManagerSettings = _main?.PolicyManagerSettings?.Count ?? 0,
                wdacPolicies = _main?.WdacPolicies?.Count ?? 0,
                errorLogCount = _main?.Logs?.Count(l => l.Level is "Error" or "Critical") ?? 0,
                compliancePercentage = _main?.CompliancePercentage,
                nonCompliantItems = _main?.ComplianceItems?.Count(ci => ci.RequiredDisplay != "Not configured" && !ci.Compliant) ?? 0
            };

            // Indented JSON, so the model receives one field per line.
            return System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Broad summary that, unlike the other actions, makes sure data is loaded first and sends
        /// a non-streaming request over the whole history at a lower temperature.
        /// </summary>
        private async Task SummarizeAllAsync()
        {
            if (_service == null || _main == null) return;
            IsBusy = true;
            try
            {
                StatusMessage = "Preparing MDE snapshot...";
                // Waits up to 15 seconds for the main view-model's refresh before reading any
                // data.
                await EnsureDataLoadedAsync(_main, TimeSpan.FromSeconds(15));
                StatusMessage = "Collecting MDE settings + policies + errors...";
                // This snapshot carries settings, policies and error logs together, and replaces
                // whatever facts JSON was already in the history.
                var json = BuildMdeSettingsPoliciesAndErrorsJson(_main);
                UpsertSystemFactsMessage(json);
                // The instruction is stored as a real user message, so it stays in the history and
                // is replayed by later chat turns.
                Messages.Add(new ChatMessage("user",
                    @"Using ONLY the JSON context (MDE settings + selected policy entries + error logs) in the system message:
Produce sections (<=6 lines each):
1. OVERVIEW
2. KEY PROTECTION STATES (Enabled/Disabled/Unknown)
3. HIGH RISK SETTINGS (disabled / weak / stale signatures or scans)
4. POLICY FINDINGS (notable enforced, audit, disabled)
5. STALE OR OUTDATED (signature age, last scans)
6. ERROR LOG SIGNALS (patterns / recurring issues)
7. RECOMMENDATIONS (numbered: action + rationale)

Rules:
- Do not invent data outside provided JSON.
- Null/missing => 'Unknown'.
- Reference exact JSON field names when citing evidence.
- Aggregate similar policies; avoid listing all raw items verbatim."));
                StatusMessage = "Querying model...";
                // Unlike SendAsync, no empty-content filter is applied here; the full history,
                // including the just-added instruction, is sent as is.
                var completion = Messages.Select(m => (m.Role, m.Content)).ToList();
                // Waits for the whole reply before anything is shown; temperature 0.12 and a
                // 700-token cap keep the summary short.
                var reply = await _service.SendChatAsync(completion, temperature: 0.12, maxTokens: 700);
                Messages.Add(new ChatMessage("assistant", reply));
                StatusMessage = "Summary complete";
            }
            catch (Exception ex)
            {
                Messages.Add(new ChatMessage("assistant", $"Error: {ex.Message}"));
                StatusMessage = "Error";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Triggers a refresh if the view-model has never refreshed, polls every 250 ms while it is
        /// busy up to maxWait, then refreshes once more if it is still busy or real-time protection
        /// state is still null. Example: a refresh running for 20 s with a 15 s limit ends the loop
        /// at about 15 s and starts another awaited refresh.
        /// </summary>
        private async Task EnsureDataLoadedAsync(MainViewModel vm, TimeSpan maxWait)
        {
            var start = DateTime.UtcNow;
            // DateTime.MinValue serves as the "never refreshed" marker.
            if (vm.LastRefreshed == DateTime.MinValue)
            {
                // Refresh exceptions are discarded so the summary continues with whatever data is
                // present.
                try { await vm.RefreshDataAsync(); } catch { }
            }
            while (vm.IsBusy && (DateTime.UtcNow - start) < maxWait)
                await Task.Delay(250);

            // A null real-time protection value is taken as the sign that status was never filled,
            // prompting one last refresh attempt.
            if (vm.IsBusy || vm.DefenderStatus?.RealTimeProtection == null)
            {
                try { await vm.RefreshDataAsync(); } catch { }
            }
        }

        /// <summary>
        /// Safe turns null, empty or whitespace into "Unknown". Trunc cuts a string longer than m
        /// to m characters plus "...", e.g. Trunc("abcdefgh", 5) gives "abcde...", and returns
        /// shorter or empty input unchanged.
        /// </summary>
        internal static string Safe(string? v) => string.IsNullOrWhiteSpace(v) ? Unknown : v;
        internal static string? Trunc(string? v, int m) => !string.IsNullOrEmpty(v) && v.Length > m ? v[..m] + "..." : v;

        /// <summary>
        /// Builds the Summarize All context: Defender status strings, up to 150 policy name/value
        /// rows read by reflection, the 60 newest error or critical log entries, and freshness
        /// flags.
        /// </summary>
        private string BuildMdeSettingsPoliciesAndErrorsJson(MainViewModel vm)
        {
            // The settings snapshot is preferred; the live view-model fills in whenever the
            // snapshot's status, policy list or target machine is null.
            var snap = vm.BuildSettingsSnapshot();

            var status = snap.DefenderStatus ?? vm.DefenderStatus;
            var effectivePolicies = snap.DefenderPolicies ?? vm.DefenderPolicies;

            // Names are capped at 120 characters and values at 80; a row is dropped only when both
            // are "Unknown". Because "Unknown" is seven characters, Trunc leaves it unchanged, so
            // the comparisons with Unknown still match after truncation.
            var policyLines = effectivePolicies
                .Select(p =>
                {
                    var (n, v) = ExtractPolicyNameValue(p);
                    return new {
                        Name = Trunc(n ?? Unknown, 120),
                        Value = Trunc(string.IsNullOrWhiteSpace(v) ? Unknown : v, 80)
                    };
                })
                .Where(p => p.Name != Unknown || p.Value != Unknown)
                .Take(150)
                .ToList();

            // Sanity fallback — never emit a list that is entirely Unknown if candidates exist.
            if (policyLines.Count > 0 && policyLines.All(p => p.Value == Unknown))
            {
                // When every kept row lacks a value, the first 25 policies are re-described by
                // listing all readable, non-blank properties as "Name=value" pairs joined with ";
                // ", each value cut to 60 characters. Example: a policy with Id "A" and Level "2"
                // becomes "Id=A; Level=2".
                policyLines = effectivePolicies.Take(25)
                    .Select(p =>
                    {
                        // Reflection over the runtime type, so any policy class can be rendered; a
                        // property whose getter throws is skipped rather than failing the summary.
                        var props = p.GetType().GetProperties()
                            .Where(pi => pi.CanRead)
                            .Select(pi =>
                            {
                                try
                                {
                                    var val = pi.GetValue(p);
                                    var s = val?.ToString();
                                    return string.IsNullOrWhiteSpace(s) ? null : $"{pi.Name}={Trunc(s, 60)}";
                                }
                                catch { return null; }
                            })
                            .Where(s => s != null);
                        var fallback = string.Join("; ", props);
                        var (n, _) = ExtractPolicyNameValue(p);
                        return new { Name = Trunc(n ?? Unknown, 120), Value = string.IsNullOrWhiteSpace(fallback) ? Unknown : fallback };
                    })
                    .ToList();
            }

            // Sorted newest first before the cap of 60, and each message is shortened to 160
            // characters plus "...".
            var errors = vm.Logs
                .Where(l => l.Level is "Error" or "Critical")
                .OrderByDescending(l => l.Time)
                .Take(60)
                .Select(l => new { timeUtc = l.Time, l.Level, message = TrimForContext(l.Message, 160) })
                .ToList();

            // Status strings go through Safe, so blanks read "Unknown"; the numeric ages stay null
            // when missing.
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = snap.TargetMachine ?? vm.TargetMachine,
                targetMachineStatus = vm.TargetMachineStatus,
                defender = new {
                    platformVersion = Safe(status?.AMProductVersion),
                    engineVersion = Safe(status?.AMEngineVersion),
                    runningMode = Safe(status?.AMRunningMode),
                    realTimeProtection = Safe(status?.RealTimeProtection),
                    cloudProtection = Safe(status?.CloudProtection),
                    tamperProtection = Safe(status?.TamperProtectionDisplay),
                    sampleSubmission = Safe(status?.SampleSubmission),
                    ioavProtection = Safe(status?.IoavProtection),
                    onAccessProtection = Safe(status?.OnAccessProtection),
                    smartAppControl = Safe(status?.SmartAppControl),
                    antivirusSignatureAge = status?.AntivirusSignatureAge,
                    antispywareSignatureAge = status?.AntispywareSignatureAge,
                    fullScanAgeDays = status?.FullScanAgeDays,
                    quickScanAgeDays = status?.QuickScanAgeDays,
                    deviceControlDefaultEnforcement = Safe(status?.DeviceControlDefaultEnforcement),
                    deviceControlState = Safe(status?.DeviceControlState)
                },
                policies = new {
                    items = policyLines,
                    countTotal = effectivePolicies.Count,
                    countIncluded = policyLines.Count,
                    truncated = effectivePolicies.Count > policyLines.Count
                },
                errors = new {
                    items = errors,
                    count = vm.Logs.Count(l => l.Level is "Error" or "Critical"),
                    truncated = vm.Logs.Count(l => l.Level is "Error" or "Critical") > errors.Count
                },
                freshness = new {
                    lastRefreshedUtc = vm.LastRefreshed.ToString("O"),
                    platformUpToDate = vm.PlatformUpToDate,
                    engineUpToDate = vm.EngineUpToDate
                }
            };

            var json = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            return json;
        }

        /// <summary>
        /// Same cut as Trunc, used for log messages: null, empty or short text passes through,
        /// longer text becomes max characters plus "...".
        /// </summary>
        private static string? TrimForContext(string? value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
            return value.Substring(0, max) + "...";
        }

        // Reads a descriptive name and a value from a policy object by well-known property names.
        private (string? name, string? value) ExtractPolicyNameValue(object p)
        {
            // Reads a name and a value by trying ordered lists of property names, taking the first
            // readable one whose ToString is non-blank; getters that throw are skipped. With a
            // null object both parts are null.
            if (p == null) return (null, null);
            var type = p.GetType();

            // Candidate-based approach first
            string? ReadFirst(params string[] props)
            {
                foreach (var c in props)
                {
                    var pi = type.GetProperty(c);
                    if (pi != null && pi.CanRead)
                    {
                        object? val;
                        try { val = pi.GetValue(p); } catch { continue; }
                        var s = val?.ToString();
                        if (!string.IsNullOrWhiteSpace(s)) return s;
                    }
                }
                return null;
            }

            // Priority order matters: an object with both Name and Id yields the Name text, and Id
            // is used only when the earlier names are missing or blank.
            var name = ReadFirst("SettingName", "PolicyName", "Name", "DisplayName", "Key", "Id");
            // Effective and current values are preferred over configured ones, with the more
            // generic Value, State, Enabled, Mode and Data read last.
            var value = ReadFirst("EffectiveValue", "CurrentValue", "ConfiguredValue", "Value", "State", "Enabled", "Mode", "Data");

            // When none of the value names exist, the first readable property whose text is
            // non-blank and differs from the chosen name is used. Example: with Name="Scan" and
            // Flag="On", Name is skipped as equal to the name and "On" becomes the value.
            if (value == null)
            {
                // fallback: first readable property that is not name token
                var fb = type.GetProperties()
                    .Where(pi => pi.CanRead)
                    .Select(pi => { try { return (pi.Name, val: pi.GetValue(p)); } catch { return (pi.Name, val: null); } })
                    .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.val?.ToString()) && t.val?.ToString() != name);

                // FirstOrDefault on a tuple returns the default tuple when nothing matches, so val
                // is null and value stays null.
                if (fb.val != null) value = fb.val.ToString();
            }

            return (name, value);
        }

        /// <summary>
        /// The null-conditional casts let this run before the constructor has assigned the commands
        /// and for any command that is not a RelayCommand.
        /// </summary>
        private void RaiseAllCommandCanExecutes()
        {
            (SendCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClearCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (AnalyzeFactsCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (SummarizeAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CancelConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RunSelectedPromptCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Order here is the order shown in the picker; the list is cleared first so a second call
        /// would not duplicate entries.
        /// </summary>
        private void PopulateBuiltInPrompts()
        {
            BuiltInPrompts.Clear();
            BuiltInPrompts.Add(new PromptOption(
                "Quick Triage", PromptKind.QuickTriage,
                "One-page verdict + top findings from the standard snapshot."));
            BuiltInPrompts.Add(new PromptOption(
                "Deep AV Review", PromptKind.DeepAvReview,
                "Every Defender policy setting reviewed against sane defaults; flags dangerous exclusions."));
            BuiltInPrompts.Add(new PromptOption(
                "Attack Surface (ASR / Exploit Protection)", PromptKind.AttackSurface,
                "ASR rule matrix, Exploit Protection, Network Protection."));
            BuiltInPrompts.Add(new PromptOption(
                "Network & Firewall Review", PromptKind.NetworkFirewall,
                "Firewall profile states, WFP filters, network protection, allow/deny posture."));
            BuiltInPrompts.Add(new PromptOption(
                "Firewall Rule Review", PromptKind.FirewallRuleReview,
                "Rule inventory, direction/action balance, policy source (GPO/MDM/Local), risky wide-open rules."));
            BuiltInPrompts.Add(new PromptOption(
                "App Control (WDAC)", PromptKind.AppControl,
                "WDAC policies (mode, options, source), recent Code Integrity events."));
            BuiltInPrompts.Add(new PromptOption(
                "Device Control Deep-Dive", PromptKind.DeviceControlDeepDive,
                "Device Control state, policy groups & rules, recent USB / peripheral events."));
            BuiltInPrompts.Add(new PromptOption(
                "Compliance Deep-Dive (STIG)", PromptKind.ComplianceDeepDive,
                "Every non-compliant control listed with a specific fix. Uses all ComplianceItems."));
            BuiltInPrompts.Add(new PromptOption(
                "Threat Review", PromptKind.ThreatReview,
                "Recent detections, Defender / Sense errors, quarantine, cloud connectivity."));
            BuiltInPrompts.Add(new PromptOption(
                "Explain in Plain English", PromptKind.PlainEnglish,
                "End-user-friendly summary - what's wrong, why it matters, what to ask IT."));
            BuiltInPrompts.Add(new PromptOption(
                "Draft Remediation Ticket", PromptKind.RemediationTicket,
                "Copy-paste helpdesk ticket with steps, PowerShell commands, and links."));

            // Selects the first entry (Quick Triage), and the SelectedPrompt setter refreshes the
            // command states.
            SelectedPrompt = BuiltInPrompts.FirstOrDefault();
        }

        /// <summary>
        /// Shared placeholder for missing data; the policy filters in
        /// BuildMdeSettingsPoliciesAndErrorsJson compare against this exact string.
        /// </summary>
        private const string Unknown = "Unknown";

        // ──────────────────────────────────────────────────────────────
        // Built-in AI prompts
        // ──────────────────────────────────────────────────────────────

        private async Task RunSelectedPromptAsync()
        {
            // Both checks repeat the command predicate, since the method can also be reached by
            // invoking the command directly.
            if (_main == null || SelectedPrompt == null) return;
            // LocalInsights runs entirely on the device.
            if (SelectedPrompt.Kind == PromptKind.LocalInsights)
            {
                // Not awaited: RunLocalInsights starts the local analysis and returns, and that
                // method manages IsBusy itself.
                RunLocalInsights();
                return;
            }
            // Every other prompt kind needs the cloud client.
            if (_service == null) return;
            IsBusy = true;
            try
            {
                StatusMessage = $"Running: {SelectedPrompt.Title}...";
                // Copied so the status messages still name the prompt that ran even if the
                // selection changes while the reply streams.
                var opt = SelectedPrompt;

                // BuildPromptPayload picks the persona, the snapshot shaped for this prompt, the
                // user instruction and a token cap per kind.
                var (systemPrompt, snapshotJson, userPrompt, maxTokens) = BuildPromptPayload(opt.Kind);

                // A divider in the chat marking where this prompt's output begins.
                Messages.Add(new ChatMessage("system", $"── {opt.Title} ──"));
                // The prompt-specific snapshot replaces the previous facts slot, so follow-up chat
                // questions refer to the latest prompt's data.
                UpsertSystemFactsMessage(snapshotJson);

                var call = new System.Collections.Generic.List<(string Role, string Content)>
                {
                    ("system", systemPrompt)
                };

                // Local analyzer findings, when available.
                var localKb = BuildLocalFindingsContext();
                // Skipped when the local analysis failed, since BuildLocalFindingsContext returns
                // an empty string then.
                if (!string.IsNullOrWhiteSpace(localKb))
                    call.Add(("system", localKb));

                // Retrieved diagnostic knowledge, matched against the prompt, the snapshot
                // JSON and the local findings.
                var grounding = BuildGrounding(systemPrompt + "\n" + snapshotJson + "\n" + localKb);
                // The knowledge query joins the persona, the snapshot and the local findings, so
                // matches follow the topic of the chosen prompt.
                if (!string.IsNullOrWhiteSpace(grounding))
                    call.Add(("system", grounding));

                // Order of the request: persona, local findings, knowledge, labelled snapshot,
                // user instruction; the user prompts refer back to the "WORKSTATION_SNAPSHOT
                // above" label.
                call.Add(("system", "WORKSTATION_SNAPSHOT (JSON):\n" + snapshotJson));
                call.Add(("user", userPrompt));

                // The token cap comes from the payload table, ranging from 700 for Plain English
                // to 1400 for App Control.
                await StreamAssistantReplyAsync(call, maxTokens);
                StatusMessage = opt.Title + " - complete";
            }
            catch (Exception ex)
            {
                Messages.Add(new ChatMessage("assistant", $"Error: {ex.Message}"));
                StatusMessage = "Error";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Local Insights — offline analyzer
        // ──────────────────────────────────────────────────────────────

        /// <summary>Last-analysis report; drives the Local Insights panel bindings.</summary>
        public LocalInsightReport? LocalReport
        {
            // Setting the report also raises HasLocalReport, which the panel uses to show or hide
            // its contents.
            get => _lastLocalReport;
            private set
            {
                _lastLocalReport = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasLocalReport));
            }
        }

        /// <summary>
        /// False until a Local Insights run or a cloud analysis has produced a report.
        /// </summary>
        public bool HasLocalReport => _lastLocalReport is not null;

        /// <summary>
        /// Fire-and-forget wrapper; exceptions from the analysis are caught inside
        /// RunLocalInsightsAsync.
        /// </summary>
        private void RunLocalInsights()
        {
            _ = RunLocalInsightsAsync();
        }

        /// <summary>
        /// Reads recent Defender threat history, runs the offline analyzer, publishes the report to
        /// LocalReport and writes it into the chat as Markdown.
        /// </summary>
        private async Task RunLocalInsightsAsync()
        {
            IsBusy = true;
            try
            {
                StatusMessage = "Collecting threat history…";

                // Pull a fresh ~90 day slice of the Defender Operational log. This is the
                // single source of truth for "what has Windows Defender actually detected
                // on this machine recently?" — it survives full quarantine cleanups.
                try
                {
                    // Caps the event-log read at 60 seconds; the using disposes the source once
                    // the read ends.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    // A new read is attempted on every run, but _threatHistory is replaced only
                    // when the read succeeds, so a failure or timeout leaves the last good history
                    // for BuildLocalInsightInput.
                    var history = await DefenderThreatHistoryService.LoadAsync(lookbackDays: 90, cts.Token);
                    if (history.Succeeded) _threatHistory = history;
                }
                catch (Exception) { /* non-fatal — analyzer falls back gracefully */ }

                StatusMessage = "Running local analysis…";
                // Built after the history step so the threat counts in the input reflect the
                // newest successful read.
                var input = BuildLocalInsightInput();
                var report = LocalInsightEngine.Analyze(input);
                // Publishing the report raises LocalReport and HasLocalReport for the panel
                // bindings.
                LocalReport = report;

                Messages.Add(new ChatMessage("system", "── Local Analysis (offline) ──"));
                Messages.Add(new ChatMessage("assistant", LocalInsightEngine.ToMarkdown(report)));
                // Example status: "Local analysis - At Risk, <score>, 2 critical / 3 high", using
                // whatever verdict and score text the report carries; a report without insights
                // gets the no-issues wording.
                StatusMessage = report.HasInsights
                    ? $"Local analysis - {report.Verdict}, {report.PostureScoreDisplay}, {report.CriticalCount} critical / {report.HighCount} high"
                    : "Local analysis - no issues found in the collected data";
            }
            catch (Exception ex)
            {
                Messages.Add(new ChatMessage("assistant", $"Local analysis failed: {ex.Message}"));
                StatusMessage = "Error";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Result-friendly entry point for the threat-analysis page. Returns the
        /// same report the UI shows, or null when the analysis fails.</summary>
        public LocalInsightReport? BuildLocalReport()
        {
            // Uses whatever threat history is cached, without starting a new read, and leaves
            // LocalReport untouched; any exception during input building or analysis yields null.
            try { return LocalInsightEngine.Analyze(BuildLocalInsightInput()); }
            catch { return null; }
        }

        // ──────────────────────────────────────────────────────────────
        // Workstation data → local analyzer input: protection states, policy counts,
        // WDAC / ASR summaries, Defender exclusions, per-profile firewall defaults and
        // the threat history read from the Defender Operational log.
        // ──────────────────────────────────────────────────────────────
        private LocalInsightInput BuildLocalInsightInput()
        {
            // Maps the main view-model's state into the analyzer's typed input: on/off strings
            // become nullable booleans, blank text becomes null, signature ages become hours, and
            // counts stay null when their source collection is missing.
            var status = _main?.DefenderStatus;
            // Error and Critical logs are counted separately here, while the JSON snapshots
            // combine them into one count.
            var input = new LocalInsightInput
            {
                TargetMachine = _main?.TargetMachine,
                RealTimeProtectionEnabled   = OnOff(status?.RealTimeProtection),
                CloudProtectionEnabled       = OnOff(status?.CloudProtection),
                TamperProtectionEnabled      = status?.IsTamperProtected,
                IoavProtectionEnabled        = OnOff(status?.IoavProtection),
                OnAccessProtectionEnabled    = OnOff(status?.OnAccessProtection),
                SampleSubmissionEnabled      = OnOff(status?.SampleSubmission),
                RunningMode                  = string.IsNullOrWhiteSpace(status?.AMRunningMode) ? null : status!.AMRunningMode,
                PlatformVersion              = string.IsNullOrWhiteSpace(status?.AMProductVersion) ? null : status!.AMProductVersion,
                EngineVersion                = string.IsNullOrWhiteSpace(status?.AMEngineVersion)  ? null : status!.AMEngineVersion,
                AntivirusSignatureAgeHours   = AgeToHours(status?.AntivirusSignatureAge),
                AntispywareSignatureAgeHours = AgeToHours(status?.AntispywareSignatureAge),
                QuickScanAgeDays             = status?.QuickScanAgeDays,
                FullScanAgeDays              = status?.FullScanAgeDays,
                SmartAppControlState         = string.IsNullOrWhiteSpace(status?.SmartAppControl) ? null : status!.SmartAppControl,
                DefenderPolicyCount          = _main?.DefenderPolicies?.Count,
                PolicyManagerSettingCount    = _main?.PolicyManagerSettings?.Count,
                ErrorLogCount                = _main?.Logs?.Count(l => l.Level == "Error"),
                CriticalLogCount             = _main?.Logs?.Count(l => l.Level == "Critical"),
                CompliancePercentage         = _main?.CompliancePercentage,
                NonCompliantItemCount        = _main?.ComplianceItems?.Count(ci => ci.RequiredDisplay != "Not configured" && !ci.Compliant),
            };

            // WDAC counts are left unset when the list is null; a policy whose Mode contains both
            // "audit" and "enforce" is counted in both, and one with neither is in neither.
            var wdacList = _main?.WdacPolicies;
            if (wdacList is not null)
            {
                input.WdacPolicyCount = wdacList.Count;
                input.WdacAuditPolicyCount = wdacList.Count(p => (p.Mode ?? "").Contains("audit", StringComparison.OrdinalIgnoreCase));
                input.WdacEnforcedPolicyCount = wdacList.Count(p => (p.Mode ?? "").Contains("enforce", StringComparison.OrdinalIgnoreCase));
            }

            var asrList = _main?.AsrRuleStates;
            // ASR fields stay at their defaults when the rule list is null or empty, which keeps
            // "no data" apart from "zero rules configured".
            if (asrList is not null && asrList.Count > 0)
            {
                input.AsrRulesConfigured = asrList.Count(r => r.IsConfigured);
                input.AsrRulesNotConfigured = asrList.Count(r => !r.IsConfigured);
                // Only configured rules are classified by their displayed mode; the text match is
                // case-insensitive, so "Block" and "block" both count.
                input.AsrRulesInBlock = asrList.Count(r => r.IsConfigured && (r.ModeDisplay ?? "").Contains("block", StringComparison.OrdinalIgnoreCase));
                input.AsrRulesInAudit = asrList.Count(r => r.IsConfigured && (r.ModeDisplay ?? "").Contains("audit", StringComparison.OrdinalIgnoreCase));
                input.AsrConflicts    = _main?.AsrConflictCount;
                input.AsrLocalOnlyRules = _main?.AsrLocalOnlyCount;
            }

            // ── Exclusions ──────────────────────────────────────────────
            foreach (var ex in _main?.MpSupportExclusions ?? new System.Collections.ObjectModel.ObservableCollection<MpSupportExclusion>())
            {
                // Exclusions are copied one-for-one; an empty collection stands in when _main is
                // null, so the loop just runs zero times.
                input.Exclusions.Add(new LocalInsightInput.ExclusionFact
                {
                    Type   = ex.Type,
                    Value  = ex.Value,
                    Source = ex.Source
                });
            }

            // ── Firewall profiles ───────────────────────────────────────
            foreach (var p in _main?.FirewallProfileStatusesDisplay ?? Array.Empty<FirewallProfileStatus>())
            {
                // One fact per firewall profile, using the effective inbound and outbound defaults
                // the view-model displays.
                input.FirewallProfiles.Add(new LocalInsightInput.FirewallProfileFact
                {
                    Profile         = p.Profile,
                    Enabled         = p.Enabled,
                    InboundDefault  = p.EffectiveInbound,
                    OutboundDefault = p.EffectiveOutbound,
                    Source          = p.Source,
                });
            }

            // ── Threat history (from the Defender Operational log) ─────
            if (_threatHistory is { Succeeded: true } history)
            {
                // The property pattern only matches a cached history that reported success, so
                // threat fields stay unset until a history read has succeeded.
                input.ActiveThreatCount     = history.ActiveThreatCount;
                input.SevereThreatCount     = history.SevereThreatCount;
                input.TotalDetectionCount   = history.Detections.Count;
                input.QuarantinedItemCount  = history.Quarantined.Count;
                // Converted to UTC so the analyzer gets one time basis whatever kind the log
                // timestamp has.
                input.MostRecentDetectionUtc = history.MostRecentDetection?.ToUniversalTime();
            }

            return input;
        }

        /// <summary>
        /// Case-insensitive, trimmed three-way mapping. Examples: " enabled " gives true, "OFF"
        /// gives false, and "Passive" or blank gives null, so unexpected wording counts as unknown
        /// rather than off.
        /// </summary>
        private static bool? OnOff(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var v = value.Trim();
            if (v.Equals("On", StringComparison.OrdinalIgnoreCase) ||
                v.Equals("Enabled", StringComparison.OrdinalIgnoreCase) ||
                v.Equals("True", StringComparison.OrdinalIgnoreCase))
                return true;
            if (v.Equals("Off", StringComparison.OrdinalIgnoreCase) ||
                v.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ||
                v.Equals("False", StringComparison.OrdinalIgnoreCase))
                return false;
            return null;
        }

        /// <summary>
        /// Takes the first number in the text and returns it as hours if the text mentions "hour",
        /// otherwise multiplies by 24 on the assumption that it is days. Examples: "3 days" gives
        /// 72, "12 hours" gives 12, "1.5 day(s)" gives 36.
        /// </summary>
        private static double? AgeToHours(string? display)
        {
            if (string.IsNullOrWhiteSpace(display)) return null;
            // The pattern accepts only a dot as decimal separator, so "1,5 days" matches just "1"
            // and yields 24.
            var m = System.Text.RegularExpressions.Regex.Match(display, @"(\d+(?:\.\d+)?)");
            if (!m.Success) return null;
            // Invariant culture keeps "1.5" parsing the same on machines whose locale uses a
            // comma.
            if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)) return null;
            return display.Contains("hour", StringComparison.OrdinalIgnoreCase) ? n : n * 24d;
        }

        /// <summary>
        /// Runs the local analyzer over the workstation context and returns its findings as a
        /// prompt block. Empty string when the analysis fails.
        /// </summary>
        private string BuildLocalFindingsContext()
        {
            try
            {
                // Same richer input the Local Insights panel uses (threat history + exclusions
                // + firewall profiles), so the AI grounding block never disagrees with the
                // local analyzer about the machine it's summarising.
                var input = BuildLocalInsightInput();

                // Assigning LocalReport here means every cloud analysis also refreshes the Local
                // Insights panel with the same report the prompt quotes.
                var report = LocalInsightEngine.Analyze(input);
                LocalReport = report;

                // ToPromptContext turns the report into the text block inserted as a system
                // message, with 20 passed as its second argument.
                return LocalInsightEngine.ToPromptContext(report, 20);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Retrieves diagnostic KB entries that match the supplied context (posture JSON,
        /// error log, user question). Empty string when nothing could be retrieved.
        /// </summary>
        private string BuildGrounding(string? context)
        {
            // Retrieval errors give an empty string, and callers skip empty grounding, so a
            // knowledge-base failure does not block the request.
            try { return _retriever.BuildGroundingBlock(context); }
            catch { return ""; }
        }

        /// <summary>
        /// One retriever per view-model; field initializers run before the constructor body, so it
        /// exists before any request is made.
        /// </summary>
        private readonly Dalvoza.AI.Core.AiKnowledgeRetriever _retriever = new();

        // ──────────────────────────────────────────────────────────────
        // Streaming helper — appends an assistant bubble and fills it as tokens arrive.
        // ──────────────────────────────────────────────────────────────

        private async Task StreamAssistantReplyAsync(List<(string Role, string Content)> call, int maxTokens)
        {
            // The empty bubble is added up front so the user sees where the reply will appear; it
            // is filled in place as text arrives.
            var bubble = new ChatMessage("assistant", "");
            Messages.Add(bubble);

            // Streaming windowing. Re-setting bubble.Content on every delta re-runs the
            // binding and reflows the list, so:
            //   1. Track our own StringBuilder, mirror it into bubble.Content at most
            //      every <see cref="MinPaintIntervalMs"/>.
            //   2. Adapt that interval to measured paint cost — slower paints widen the
            //      window. This keeps UI responsive even when the bubble hosts a long reply.
            var sb = new System.Text.StringBuilder();
            // Measures time since the last repaint; paintCost separately times how long the
            // content assignment itself takes.
            var lastPaint = Stopwatch.StartNew();
            var paintCost = new Stopwatch();
            double intervalMs = MinPaintIntervalMs;
            int tokensPainted = 0;

            try
            {
                // Callers check _service before reaching here, which the null-forgiving operator
                // relies on; temperature is fixed at 0.2 for all streamed replies.
                await foreach (var token in _service!.SendChatStreamingAsync(call, temperature: 0.2, maxTokens: maxTokens))
                {
                    sb.Append(token);
                    // Every delta is appended to the builder, but the bubble is updated only once
                    // the current interval has passed, which batches many small deltas into one
                    // repaint.
                    if (lastPaint.Elapsed.TotalMilliseconds >= intervalMs)
                    {
                        // The interval becomes five times the measured assignment cost, never
                        // below 120 ms. Example: a 40 ms paint widens it to 200 ms, while a 10 ms
                        // paint keeps it at 120 ms.
                        paintCost.Restart();
                        bubble.Content = sb.ToString();
                        paintCost.Stop();
                        // Keep the interval well above the measured paint cost.
                        intervalMs = Math.Max(MinPaintIntervalMs, paintCost.Elapsed.TotalMilliseconds * PaintCostBudgetFactor);
                        // Counts repaints rather than tokens, and is not used in the returned
                        // result.
                        tokensPainted++;
                        lastPaint.Restart();
                    }
                }

                // Flush any trailing deltas accumulated during the last paint window.
                if (sb.Length > 0 && bubble.Content.Length != sb.Length)
                {
                    // Needed because deltas that arrived after the last timed repaint are still
                    // only in the builder; the length comparison skips a repaint that would change
                    // nothing.
                    bubble.Content = sb.ToString();
                    tokensPainted++;
                }
            }
            catch (Exception) when (sb.Length == 0)
            {
                // SSE transport broke before any tokens; do one non-streaming retry.
                bubble.Content = await _service!.SendChatAsync(call, temperature: 0.2, maxTokens: maxTokens);
                return;
            }

            // Marks a stream that completed without any text, so the bubble is not left blank.
            if (sb.Length == 0) bubble.Content = "(no content)";
        }

        /// <summary>
        /// Lower bound on the repaint interval in milliseconds.
        /// </summary>
        private const int MinPaintIntervalMs = 120;   // hard floor — never paint faster than this
        /// <summary>
        /// Multiplier applied to the measured paint cost when widening the interval.
        /// </summary>
        private const int PaintCostBudgetFactor = 5;  // interval ≈ 5× the measured paint cost

        // ──────────────────────────────────────────────────────────────
        // Built-in prompt factory
        // ──────────────────────────────────────────────────────────────

        private (string SystemPrompt, string SnapshotJson, string UserPrompt, int MaxTokens) BuildPromptPayload(PromptKind kind)
        {
            // Each kind maps to a persona, a snapshot shaped for it, a user instruction and a
            // token cap. QuickTriage matches Analyze exactly; Plain English and Remediation Ticket
            // reuse the basic snapshot with a different persona.
            switch (kind)
            {
                case PromptKind.QuickTriage:
                    return (AnalysisSystemPrompt(), BuildBasicFactsSnapshotJson(), AnalysisUserPrompt(), 900);

                case PromptKind.DeepAvReview:
                    return (DeepAvSystemPrompt(), BuildDeepAvSnapshotJson(), DeepAvUserPrompt(), 1100);

                case PromptKind.AttackSurface:
                    return (AttackSurfaceSystemPrompt(), BuildAttackSurfaceSnapshotJson(), AttackSurfaceUserPrompt(), 1000);

                case PromptKind.NetworkFirewall:
                    return (NetworkFirewallSystemPrompt(), BuildNetworkFirewallSnapshotJson(), NetworkFirewallUserPrompt(), 900);

                case PromptKind.FirewallRuleReview:
                    return (FirewallRuleSystemPrompt(), BuildFirewallRuleSnapshotJson(), FirewallRuleUserPrompt(), 1100);

                case PromptKind.AppControl:
                    return (AppControlSystemPrompt(), BuildAppControlSnapshotJson(), AppControlUserPrompt(), 1400);

                case PromptKind.DeviceControlDeepDive:
                    return (DeviceControlSystemPrompt(), BuildDeviceControlSnapshotJson(), DeviceControlUserPrompt(), 1000);

                case PromptKind.ComplianceDeepDive:
                    return (ComplianceDeepDiveSystemPrompt(), BuildComplianceDeepDiveSnapshotJson(), ComplianceDeepDiveUserPrompt(), 1200);

                case PromptKind.ThreatReview:
                    return (ThreatReviewSystemPrompt(), BuildThreatReviewSnapshotJson(), ThreatReviewUserPrompt(), 900);

                case PromptKind.PlainEnglish:
                    return (PlainEnglishSystemPrompt(), BuildBasicFactsSnapshotJson(), PlainEnglishUserPrompt(), 700);

                case PromptKind.RemediationTicket:
                    return (RemediationTicketSystemPrompt(), BuildBasicFactsSnapshotJson(), RemediationTicketUserPrompt(), 900);

                // Falls back to the QuickTriage payload for any kind without its own case,
                // LocalInsights included.
                default:
                    // PromptKind.LocalInsights is dispatched locally before this is ever called.
                    return (AnalysisSystemPrompt(), BuildBasicFactsSnapshotJson(), AnalysisUserPrompt(), 900);
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Each prompt pairs a tightly-scoped system persona with a targeted snapshot
        // (so the model is focused and under-tokens-cost). Length caps keep responses
        // decisive — no rambling.
        // ──────────────────────────────────────────────────────────────

        // ── 1. Deep AV review ──────────────────────────────────────────
        private static string DeepAvSystemPrompt() =>
            @"You are an antivirus configuration engineer reviewing every Defender policy setting on a single Windows workstation.
Compare each setting against a reasonable enterprise baseline. Do NOT re-recommend Microsoft defaults.

Priorities:
1. Dangerous exclusions (paths, processes, extensions) - call out generic root paths, wildcards, or process exclusions.
2. Cloud protection: CloudBlockLevel, CloudExtendedTimeout, SubmitSamplesConsent.
3. Signature / engine currency vs the reported ages.
4. PUA / MAPS / behavior monitor / IOAV / on-access / script scanning states.
5. Running mode (Normal vs Passive vs EDR-Block).
6. Scan schedule (Quick / Full), average CPU throttling.

Rules: reference exact PowerShell Set-MpPreference parameter names and Intune Settings-Catalog names.
Do not repeat the JSON. Sections with no findings are omitted.

Output (Markdown):
### Verdict
### Critical AV Gaps
### Warnings
### Exclusions Review
### Signature / Engine Currency
### Recommendations (numbered, each with the exact command)
Length: under 3600 characters.";

        /// <summary>
        /// Each user prompt names a section "in the WORKSTATION_SNAPSHOT above", the label the
        /// request builder puts in front of the JSON block.
        /// </summary>
        private static string DeepAvUserPrompt() =>
            @"Review the DEFENDER_POLICIES and DEFENDER_STATUS in the WORKSTATION_SNAPSHOT above.
Produce the deep AV review per format. Include the exact Set-MpPreference command for every recommendation.";

        // ── 2. Attack surface ──────────────────────────────────────────
        private static string AttackSurfaceSystemPrompt() =>
            @"You are a red-team-aware defender reviewing the attack surface controls on a Windows workstation.

Priorities:
1. ASR rules: percent in Block, key rules that MUST be Block (Office child processes 3B576869-A4EC-4529-8536-B80A7769E899,
   D4F940AB-401B-4EFC-AA85-9CF4E5D8B6C1, Adobe Reader 7674BA52-37EB-4A4F-A9A1-F0F9A1619A2C, credential-stealing
   9E6C4E1F-7D60-472F-BA1A-A39EF669E4B2, Office → Win32 API D3E037E1-3EB8-44C8-A917-57927947596D).
2. Smart App Control state (Off / Eval / On) - flag Off with clear rationale.
3. Exploit Protection: DEP, ASLR, CFG, SEHOP.
4. Network Protection / SmartScreen (block / audit / off).
5. Controlled Folder Access (block / audit / off) - if unmanaged, call it out.

Rules: cite exact rule GUIDs when discussing ASR. Recommend exact Set-MpPreference parameters (AttackSurfaceReductionRules_Ids / _Actions).

Output (Markdown):
### Verdict
### Critical Exposure
### ASR Rule Coverage (bullet per rule with current state)
### Warnings
### Recommendations
Length: under 3400 characters.";

        /// <summary>
        /// Directs the model to list absent rules under Data Gaps rather than inventing their
        /// states.
        /// </summary>
        private static string AttackSurfaceUserPrompt() =>
            @"Review the ATTACK_SURFACE data in WORKSTATION_SNAPSHOT above and produce the attack-surface review per format.
Do not invent ASR rule states - if a rule is not present in the data, list it under 'Data Gaps'.";

        // ── 3. Network & firewall ──────────────────────────────────────
        private static string NetworkFirewallSystemPrompt() =>
            @"You are a Windows network security engineer reviewing this workstation's firewall + network posture.

Priorities:
1. Firewall profile enablement (Domain / Private / Public) - all three should be On.
2. Default-block posture on inbound; unusual outbound rules.
3. Network Protection state; SmartScreen for Edge.
4. WFP filter counts - flag zero or unusually low counts.
5. Recent firewall event volume / block rate.

Rules: recommend exact netsh advfirewall or Set-NetFirewallProfile / Set-MpPreference commands.

Output (Markdown):
### Verdict
### Profile State
### Critical Gaps
### Warnings
### Recommendations
Length: under 3200 characters.";

        /// <summary>
        /// The shortest user prompt; the output format comes entirely from the network persona.
        /// </summary>
        private static string NetworkFirewallUserPrompt() =>
            @"Review NETWORK_FIREWALL data in WORKSTATION_SNAPSHOT above per format.";

        // ── 4. App control (WDAC) ──────────────────────────────────────
        private static string AppControlSystemPrompt() =>
            @"You are a Windows App Control (WDAC) architect reviewing this workstation.

Priorities:
1. Enforcement posture: how many policies are in Enforcement vs Audit vs None.
2. Signing: how many policies are signed vs unsigned. Unsigned enforcement policies can be tampered with by anyone who can write the .cip file.
3. Policy scope: Single-policy vs Multi-policy mode; identify the base policy (BasePolicyId == PolicyId) vs supplemental policies (BasePolicyId points elsewhere).
4. Coverage: kernel-mode AND user-mode CI enforced. Managed Installer / ISG usage.
5. Recent Code Integrity events (3033 / 3076 / 3077 / 8004 / 8005): block vs audit, repeated blocks on the same file suggest an unrepresentative allow-list.

Rules:
- Do NOT enumerate every policy. Summarize by category. Only cite specific policies when they are outliers (large FileRuleCount, unsigned with high SignerCount, etc.).
- Cap the Policy Inventory section to a table of counts + at most 5 named notable policies.
- Reference exact WDAC rule options ('Enabled:UMCI', 'Enabled:Managed Installer', 'Required:WHQL') when recommending changes.

Output (Markdown):
### Verdict
### Policy Inventory Summary
  - Total count + breakdown: Signed=X Unsigned=Y | Single-policy=... Multi-policy=... | Enforcement=... Audit=... None=...
### Notable Policies (max 5, each: PolicyId short-form - why notable)
### Critical Gaps
### Warnings
### Recent CI Event Patterns
### Recommendations (numbered)
Length: under 3400 characters. Prioritise Recommendations - do not exhaust the response budget on the inventory.";

        /// <summary>
        /// Repeats the persona's cap on naming policies so the inventory summary does not crowd out
        /// recommendations within the 1400-token limit.
        /// </summary>
        private static string AppControlUserPrompt() =>
            @"Review APP_CONTROL data in WORKSTATION_SNAPSHOT above per format. Summarise the inventory; only name a policy in the Notable Policies section when it is a meaningful outlier.";

        // ── 5. Compliance deep-dive ────────────────────────────────────
        private static string ComplianceDeepDiveSystemPrompt() =>
            @"You are a STIG / CIS Windows compliance auditor. The snapshot lists every collected compliance control and its pass/fail state.

Priorities:
1. Every non-compliant control gets a fix - no exceptions.
2. Group related controls where the same underlying setting drives multiple checks.
3. Prefer Intune Settings-Catalog names for cloud-managed devices; provide the equivalent GPO / registry path for standalone.

Rules: preserve the control ID / name verbatim from the snapshot. Do not invent controls.

Output (Markdown):
### Verdict (overall compliance % + verdict word)
### Critical Failures (High severity)
### Standard Failures
### Recommendations (grouped by underlying setting where possible)
### Notes on Configuration Gaps (Unknown / not collected)
Length: under 3800 characters.";

        /// <summary>
        /// The skip rule matches the builder, which already leaves out items whose required value
        /// is "Not configured".
        /// </summary>
        private static string ComplianceDeepDiveUserPrompt() =>
            @"Enumerate NON_COMPLIANT_ITEMS from WORKSTATION_SNAPSHOT above. For each: state the control ID, why it fails,
and the exact remediation (PowerShell / GPO path / Intune setting). Skip any controls marked 'Not configured'.";

        // ── 6. Threat review ───────────────────────────────────────────
        private static string ThreatReviewSystemPrompt() =>
            @"You are a SOC analyst reviewing recent threat / detection activity on a Windows workstation.

Priorities:
1. Recent detections (name, action, timestamp).
2. Defender / Sense operational errors in the last 24-72h.
3. Quarantine contents; sample-submission state (are we sharing telemetry?).
4. Cloud connectivity (winatp-gw-*.microsoft.com, EDR onboarding).
5. Repeated / recurring detections - possible ongoing incident.

Rules: identify indicators (file names, threat names, source paths) verbatim from the snapshot.

Output (Markdown):
### Verdict
### Timeline (chronological bullets of notable events)
### Active Concerns
### Recommendations (investigate / contain / clean)
### Data Gaps
Length: under 3200 characters.";

        /// <summary>
        /// Points at the threatActivity object built by BuildThreatReviewSnapshotJson.
        /// </summary>
        private static string ThreatReviewUserPrompt() =>
            @"Review THREAT_ACTIVITY in WORKSTATION_SNAPSHOT above per format.";

        // ── 7. Plain English ───────────────────────────────────────────
        private static string PlainEnglishSystemPrompt() =>
            @"You are an IT support agent explaining a Windows security check to an end user with NO technical background.

Rules:
- No jargon, no acronyms without an explanation (say 'antivirus' not 'AV', spell out 'ASR' as 'Attack Surface Reduction').
- No PowerShell. No registry paths. No Intune references.
- Short sentences. Prefer bullet points.
- Be reassuring where things are OK. Be direct where they are not.
- Recommend WHAT to ask IT for - not how to fix it themselves.

Output (Markdown):
### How safe is this computer right now?
### What's working well
### What could be better
### What to ask IT for
Length: under 2200 characters.";

        /// <summary>
        /// Asks for the three protection terms to be explained on first use, matching the no-jargon
        /// rules in the persona.
        /// </summary>
        private static string PlainEnglishUserPrompt() =>
            @"Given the WORKSTATION_SNAPSHOT above, produce the plain-English safety review per format.
Explain 'Real-Time Protection', 'Cloud Protection', 'Tamper Protection' the first time you use each term.";

        // ── 8. Remediation ticket ──────────────────────────────────────
        private static string RemediationTicketSystemPrompt() =>
            @"You are a helpdesk ticket writer. Produce a copy-paste ticket the requester can hand to a Windows admin.

The ticket must include:
- A one-line title.
- Machine identifier (from TargetMachine field).
- Business impact (one sentence).
- The specific findings that need action.
- Ordered remediation steps, each with the EXACT PowerShell command to run (elevated).
- A rollback / verification step.
- Estimated time to complete.

Rules: PowerShell only (no GUI walkthroughs). Include the '# ' comment header before each command block.

Output (plain text, no markdown headings - the ticket is one continuous document):
Title: <one-liner>
Machine: <name>
Impact: <one sentence>
Findings:
- <finding 1>
...
Steps:
1. # <step name>
   <exact command>
...
Verification:
- <command to confirm the fix>
Estimated time: <minutes>
Length: under 3000 characters.";

        /// <summary>
        /// Gives the model an explicit outcome when nothing needs fixing, so it does not invent
        /// findings to fill the ticket.
        /// </summary>
        private static string RemediationTicketUserPrompt() =>
            @"Draft a helpdesk remediation ticket for the WORKSTATION_SNAPSHOT above.
If nothing is broken, produce a ticket that says 'No action required' with a short justification.";

        // ──────────────────────────────────────────────────────────────
        // Snapshot builders — each projects only the fields relevant to its prompt.
        // ──────────────────────────────────────────────────────────────

        private string BuildDeepAvSnapshotJson()
        {
            // Deep AV snapshot: status strings default to "Unknown", and every Defender policy is
            // listed with name, interpreted value, severity, source and category, with no cap on
            // the number of rows.
            var status = _main?.DefenderStatus;
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                status = new
                {
                    realTimeProtection = status?.RealTimeProtection ?? Unknown,
                    cloudProtection = status?.CloudProtection ?? Unknown,
                    tamperProtection = status?.TamperProtectionDisplay ?? Unknown,
                    sampleSubmission = status?.SampleSubmission ?? Unknown,
                    ioav = status?.IoavProtection ?? Unknown,
                    onAccess = status?.OnAccessProtection ?? Unknown,
                    platformVersion = status?.AMProductVersion ?? Unknown,
                    engineVersion = status?.AMEngineVersion ?? Unknown,
                    runningMode = status?.AMRunningMode ?? Unknown,
                    antivirusSignatureAge = status?.AntivirusSignatureAge,
                    antispywareSignatureAge = status?.AntispywareSignatureAge,
                    fullScanAgeDays = status?.FullScanAgeDays,
                    quickScanAgeDays = status?.QuickScanAgeDays
                },
                policies = (_main?.DefenderPolicies ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.PolicySetting>())
                    .Select(p => new
                    {
                        name = p.DisplayName,
                        value = p.InterpretedValue,
                        severity = p.Severity,
                        source = p.Source,
                        category = p.Category
                    })
                    .ToList()
            };
            // SerializeCompact produces the same indented output as the inline serializer calls
            // elsewhere.
            return SerializeCompact(payload);
        }

        /// <summary>
        /// A policy counts as an ASR rule when its Description parses as a GUID; any other
        /// description, or a blank one, excludes it.
        /// </summary>
        private static bool IsAsrRule(Dalvoza.Models.PolicySetting p)
            => !string.IsNullOrWhiteSpace(p.Description) && Guid.TryParse(p.Description, out _);

        private static bool MentionsSurfaceReduction(Dalvoza.Models.PolicySetting p)
        {
            // Concatenating DisplayName and Name means a match in either field is enough; a null
            // part concatenates as an empty string.
            var ctx = p.DisplayName + " " + p.Name;
            return ctx.Contains("Attack Surface", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("AttackSurfaceReduction", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("Controlled Folder", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("ControlledFolder", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("Network Protection", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("EnableNetworkProtection", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("Exploit Protection", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("ExploitProtection", StringComparison.OrdinalIgnoreCase)
                || ctx.Contains("SmartScreen", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Attack-surface snapshot: GUID-described ASR policies, other surface-reduction policies
        /// chosen by keyword, per-rule ASR states, Smart App Control and recent ASR events. The ASR
        /// and "other" lists are disjoint because the second excludes IsAsrRule matches.
        /// </summary>
        private string BuildAttackSurfaceSnapshotJson()
        {
            var status = _main?.DefenderStatus;

            // Split ASR rules (GUIDs) out of DEFENDER_POLICIES and list them as a formal set.
            var asrRules = (_main?.DefenderPolicies ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.PolicySetting>())
                .Where(IsAsrRule)
                .Select(p => new
                {
                    ruleName = p.DisplayName,
                    state = p.InterpretedValue,
                    ruleGuid = p.Description,
                    category = p.Category,
                    severity = p.Severity,
                    source = p.Source
                })
                .ToList();

            // Other surface-reduction-adjacent policies (Controlled Folder Access, Network Protection, Exploit Protection, SmartScreen).
            var extra = (_main?.DefenderPolicies ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.PolicySetting>())
                .Where(p => !IsAsrRule(p) && MentionsSurfaceReduction(p))
                .Select(p => new
                {
                    name = p.DisplayName,
                    value = p.InterpretedValue,
                    category = p.Category,
                    severity = p.Severity,
                    source = p.Source
                })
                .ToList();

            // The ASR state lists are each capped at 32 entries and the event samples at 20, while
            // the event count reports the full collection size.
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                asrRules = asrRules,
                asrSourceSummary = new
                {
                    localOnlyCount = _main?.AsrLocalOnlyCount ?? 0,
                    conflictCount = _main?.AsrConflictCount ?? 0
                },
                asrLocalOverrides = (_main?.AsrRuleStates ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.AsrRuleState>())
                    .Where(r => r.IsConfigured)
                    .Select(r => new
                    {
                        ruleName = r.Name,
                        ruleGuid = r.Guid,
                        mode = r.ModeDisplay,
                        source = r.SourceDisplay,
                        exclusionCount = r.ExclusionCount,
                        conflictDetail = r.HasConflict ? r.ConflictDetail : null
                    })
                    .Take(32)
                    .ToList(),
                asrNotConfigured = (_main?.AsrRuleStates ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.AsrRuleState>())
                    .Where(r => !r.IsConfigured)
                    .Select(r => r.Name)
                    .Take(32)
                    .ToList(),
                smartAppControl = status?.SmartAppControl ?? Unknown,
                surfaceReductionOtherPolicies = extra,
                asrRecentEvents = new
                {
                    count = (_main?.AsrRecentEvents?.Count) ?? 0,
                    samples = (_main?.AsrRecentEvents ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.AsrEventEntry>())
                        .Take(20)
                        .Select(e => new
                        {
                            timestampUtc = e.Timestamp,
                            ruleName = e.RuleName,
                            action = e.Action,
                            process = e.ProcessName,
                            file = e.TargetPath
                        })
                        .ToList()
                }
            };
            // Indented JSON, the same shape of output as the other builders.
            return System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Network snapshot: per-profile firewall state plus WFP filter, rule and event counts; the
        /// rules themselves go only to the Firewall Rule Review prompt.
        /// </summary>
        private string BuildNetworkFirewallSnapshotJson()
        {
            // wfpFilters stays null when there is no main view-model, while the rule and event
            // counts fall back to 0.
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                profiles = (_main?.FirewallProfileStatusesDisplay ?? Array.Empty<FirewallProfileStatus>())
                    .Select(p => new
                    {
                        name = p.Profile,
                        enabled = p.Enabled,
                        defaultInbound = p.EffectiveInbound,
                        defaultOutbound = p.EffectiveOutbound,
                        source = p.Source
                    })
                    .ToList(),
                wfpFilters = _main?.WfpFilterCount,
                firewallRuleCount = _main?.FirewallRules?.Count ?? 0,
                firewallEventCount = _main?.FirewallEvents?.Count ?? 0
            };
            return System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        private string BuildAppControlSnapshotJson()
        {
            // App-control snapshot sends counts and a few high-scoring policies instead of the
            // full list, which keeps the request small.
            var policies = (_main?.WdacPolicies ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Services.WdacPolicyConversionResult>()).ToList();

            // Aggregate-only: counts by category + top-N outliers. Sending every policy just crowds out the rest of the budget.
            var signedCount = policies.Count(p => p.IsSigned);
            // Unsigned is derived as total minus signed, and multi-policy as total minus those
            // whose scope is exactly "Single" (any case), so a null or unexpected scope counts as
            // multi.
            var unsignedCount = policies.Count - signedCount;
            var singleCount = policies.Count(p => string.Equals(p.PolicyScope, "Single", StringComparison.OrdinalIgnoreCase));
            var multiCount = policies.Count - singleCount;
            // Each policy lands in one bucket by its Status text: containing "audit" is audit;
            // blank, "None" or "Disabled" is none; anything else is enforcement. Example:
            // "Enforced" counts as enforcement, "Audit Mode" as audit.
            int enforceCount = 0, auditCount = 0, noneCount = 0;
            foreach (var p in policies)
            {
                var m = p.Status ?? "";
                if (m.IndexOf("audit", StringComparison.OrdinalIgnoreCase) >= 0) auditCount++;
                else if (string.IsNullOrWhiteSpace(m) || m.Equals("None", StringComparison.OrdinalIgnoreCase) || m.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) noneCount++;
                else enforceCount++;
            }

            // "Notable" policies: unsigned-with-large-surface OR signed-but-empty OR unsigned with many signers.
            // Cap to 8 so the LLM prioritises Recommendations over narrating inventory.
            var notable = policies
                .Select(p => new
                {
                    id8 = string.IsNullOrWhiteSpace(p.PolicyId) ? "(unknown)" : p.PolicyId.Substring(0, Math.Min(8, p.PolicyId.Length)),
                    p.IsSigned,
                    p.PolicyScope,
                    p.Status,
                    p.FileRuleCount,
                    p.SignerCount,
                    IsBase = string.Equals(p.PolicyId, p.BasePolicyId, StringComparison.OrdinalIgnoreCase),
                    Score = (p.IsSigned ? 0 : 3) * Math.Max(1, p.FileRuleCount / 100)
                            + (p.IsSigned && p.FileRuleCount == 0 ? 2 : 0)
                            + (!p.IsSigned && p.SignerCount > 50 ? 3 : 0)
                })
                .OrderByDescending(x => x.Score)
                .Take(8)
                .ToList();

            // CI event messages are cut to 300 characters without an ellipsis, and only the first
            // 15 events in collection order are sampled.
            var defenderStatus = _main?.DefenderStatus;
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                smartAppControl = defenderStatus?.SmartAppControl ?? Unknown,
                totalPolicies = policies.Count,
                inventory = new
                {
                    signed = signedCount,
                    unsigned = unsignedCount,
                    singlePolicy = singleCount,
                    multiPolicy = multiCount,
                    enforcement = enforceCount,
                    audit = auditCount,
                    none = noneCount
                },
                notablePolicies = notable,
                recentCiEvents = new
                {
                    count = _main?.AppControlEvents?.Count ?? 0,
                    samples = (_main?.AppControlEvents ?? new System.Collections.ObjectModel.ObservableCollection<AppControlEvent>())
                        .Take(15)
                        .Select(e => new { timeUtc = e.Time, eventId = e.Id, level = e.Level, channel = e.Channel, message = e.Message?.Length > 300 ? e.Message.Substring(0, 300) : e.Message })
                        .ToList()
                }
            };
            return System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Compliance snapshot: items whose required value is "Not configured" are excluded before
        /// counting, so totals and failures refer only to controls with a requirement.
        /// </summary>
        private string BuildComplianceDeepDiveSnapshotJson()
        {
            var all = (_main?.ComplianceItems ?? new System.Collections.ObjectModel.ObservableCollection<ComplianceItem>())
                .Where(ci => ci.RequiredDisplay != "Not configured")
                .ToList();

            // Only failing controls are listed, with their ID, required and current values, and
            // notes.
            var nonCompliant = all.Where(ci => !ci.Compliant)
                .Select(ci => new
                {
                    controlId = ci.StigId,
                    name = ci.Name,
                    required = ci.RequiredDisplay,
                    current = ci.CurrentDisplay,
                    notes = ci.Notes
                })
                .ToList();

            // The percentage is taken from the main view-model as is, not recomputed from the
            // filtered list.
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                compliance = new
                {
                    compliancePercentage = _main?.CompliancePercentage,
                    totalControls = all.Count,
                    nonCompliantCount = all.Count(ci => !ci.Compliant),
                    nonCompliantControls = nonCompliant
                }
            };
            return SerializeCompact(payload);
        }

        /// <summary>
        /// Threat snapshot: protection and signature fields plus up to 30 error or critical log
        /// entries taken in collection order, with messages cut to 240 characters.
        /// </summary>
        private string BuildThreatReviewSnapshotJson()
        {
            var status = _main?.DefenderStatus;

            // Error and critical log entries, capped at 30.
            var threatLogs = (_main?.Logs ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.LogEntry>())
                .Where(l => l.Level == "Error" || l.Level == "Critical")
                .Take(30)
                .Select(l => new { timeUtc = l.Time, l.Level, message = l.Message?.Length > 240 ? l.Message.Substring(0, 240) : l.Message })
                .ToList();

            // threatErrorCount counts the sampled entries, so it never exceeds 30 even when more
            // errors exist.
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                threatActivity = new
                {
                    sampleSubmission = status?.SampleSubmission ?? Unknown,
                    cloudProtection = status?.CloudProtection ?? Unknown,
                    antivirusSignatureAge = status?.AntivirusSignatureAge,
                    threatErrorCount = threatLogs.Count,
                    threatErrors = threatLogs,
                    deviceControlState = status?.DeviceControlState ?? Unknown
                }
            };
            return SerializeCompact(payload);
        }

        /// <summary>
        /// Writes indented JSON, the same options the other builders pass inline.
        /// </summary>
        private static string SerializeCompact(object payload)
            => System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        private static string FirewallRuleSystemPrompt() =>
            @"You are a Windows firewall administrator reviewing the inbound/outbound rule inventory on a single workstation.

Priorities:
1. Overly permissive rules: Allow ANY-ANY, RemoteAddress=Any on inbound rules, Program=System without protocol/port restrictions.
2. Direction / action balance: inbound Allow rules should be justified; unusually large inbound Allow lists are suspicious.
3. Policy source hygiene: GPO/MDM-delivered rules should dominate on managed devices; large 'Local' counts on a managed device suggest drift.
4. Disabled security rules that should be enabled (block rules for known-dangerous protocols).
5. Rules with wide interface scope (InterfaceType=All) when a narrower scope would suffice.

Rules: cite exact DisplayName + Direction + Action when calling out a rule. Recommend Set-NetFirewallRule / New-NetFirewallRule / Remove-NetFirewallRule commands.

Output (Markdown):
### Verdict
### Rule Inventory Summary (counts by direction × action × policy source)
### Risky Rules (each: DisplayName - Direction/Action - why)
### Policy Source Drift
### Recommendations (numbered, exact PowerShell)
Length: under 3400 characters.";

        /// <summary>
        /// Points at the rule sample and inventory built by BuildFirewallRuleSnapshotJson.
        /// </summary>
        private static string FirewallRuleUserPrompt() =>
            @"Review FIREWALL_RULES in WORKSTATION_SNAPSHOT above. Focus on Allow rules with wide scope, and note any single rule that
could single-handedly reopen a large surface. Cite each risky rule by DisplayName.";

        private string BuildFirewallRuleSnapshotJson()
        {
            // Firewall-rule snapshot: inventory counts cover every rule, while the per-rule detail
            // list is limited to the first 200.
            var rules = (_main?.FirewallRules ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.FirewallRule>()).ToList();

            // Sample rest — cap to 200 so JSON stays compact; the inventory already summarises the whole set.
            var sample = rules
                .Take(200)
                .Select(r => new
                {
                    name = r.DisplayName,
                    direction = r.Direction,
                    action = r.Action,
                    enabled = r.Enabled,
                    profile = r.Profile,
                    protocol = r.Protocol,
                    localPort = r.LocalPort,
                    remotePort = r.RemotePort,
                    localAddress = r.LocalAddress,
                    remoteAddress = r.RemoteAddress,
                    program = r.Program,
                    @interface = r.InterfaceType,
                    policyStoreSource = r.PolicyStoreSource,
                    group = r.Group
                })
                .ToList();

            // Null and empty directions or actions share the "" group, which is renamed
            // "(unknown)"; a whitespace-only value keeps its own key. The store grouping instead
            // treats whitespace as unknown too.
            var byDir = rules.GroupBy(r => r.Direction ?? "").ToDictionary(g => g.Key.Length == 0 ? "(unknown)" : g.Key, g => g.Count());
            var byAction = rules.GroupBy(r => r.Action ?? "").ToDictionary(g => g.Key.Length == 0 ? "(unknown)" : g.Key, g => g.Count());
            var byStore  = rules.GroupBy(r => string.IsNullOrWhiteSpace(r.PolicyStoreSource) ? "(unknown)" : r.PolicyStoreSource).ToDictionary(g => g.Key, g => g.Count());

            // sampledCount next to total lets the model see how much of the inventory the detailed
            // rules cover.
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                firewallProfiles = (_main?.FirewallProfileStatusesDisplay ?? Array.Empty<FirewallProfileStatus>())
                    .Select(p => new { name = p.Profile, enabled = p.Enabled, defaultInbound = p.EffectiveInbound, defaultOutbound = p.EffectiveOutbound, source = p.Source })
                    .ToList(),
                inventory = new
                {
                    total = rules.Count,
                    byDirection = byDir,
                    byAction = byAction,
                    byPolicyStore = byStore,
                    sampledCount = sample.Count
                },
                rules = sample
            };
            return SerializeCompact(payload);
        }

        private static string DeviceControlSystemPrompt() =>
            @"You are a Device Control (Microsoft Defender for Endpoint) policy engineer reviewing a Windows workstation.

Priorities:
1. Overall Device Control state: Disabled vs Enabled - if Disabled, flag as Critical and reference the enabling policy.
2. Default enforcement (Allow vs Deny) - Deny-by-default is stronger; Allow-by-default depends on rule coverage.
3. Policy groups: what device classes / VID:PID / removable-media descriptors are targeted, and by which rules.
4. Rule coverage: are there rules for Read / Write / Execute on removable storage? Any blanket allows?
5. Recent events: repeated denials on the same device (user friction) vs allow events on unexpected devices (data-exfil risk).

Rules: cite policy group Ids and rule names verbatim. When recommending Intune, use exact 'Device Control' template setting names.

Output (Markdown):
### Verdict
### Current State
### Policy Coverage (bullet per rule with its groups)
### Recent Event Patterns
### Critical Gaps
### Recommendations (numbered)
Length: under 3300 characters.";

        private static string DeviceControlUserPrompt() =>
            @"Review DEVICE_CONTROL in WORKSTATION_SNAPSHOT above. If DeviceControlState is Disabled, prioritise enabling it as the first recommendation.
Call out any USB / peripheral events that show a device being repeatedly denied (indicates friction) or repeatedly allowed on
sensitive access classes (indicates possible data-exfil path).";

        /// <summary>
        /// Device-control snapshot: all policy groups with their first 10 descriptors, up to 60
        /// rules and up to 30 recent device events.
        /// </summary>
        private string BuildDeviceControlSnapshotJson()
        {
            var status = _main?.DefenderStatus;

            // descriptorCount reports the full descriptor total, so a group with 25 descriptors
            // shows 10 listed and a count of 25.
            var groups = (_main?.DeviceControlPolicyGroups ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Services.DeviceControlPolicyGroup>())
                .Select(g => new
                {
                    id = g.Id,
                    matchType = g.MatchType,
                    descriptors = g.Descriptors.Take(10).ToList(),
                    descriptorCount = g.Descriptors.Count
                })
                .ToList();

            var rules = (_main?.DeviceControlPolicyRules ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Services.DeviceControlPolicyRule>())
                .Take(60)
                .Select(r => new
                {
                    id = r.Id,
                    name = r.Name,
                    groups = r.IncludedGroupsDisplay,
                    excluded = r.ExcludedGroupsDisplay,
                    entrySummary = r.EntrySummary,
                    entryCount = r.Entries.Count
                })
                .ToList();

            var events = (_main?.DeviceControlEvents ?? new System.Collections.ObjectModel.ObservableCollection<Dalvoza.Models.DeviceControlEvent>())
                .Take(30)
                .Select(e => new
                {
                    timestampUtc = e.Timestamp,
                    devicePath = e.InstancePathId,
                    vid = e.VID,
                    pid = e.PID,
                    granted = e.GrantedAccess,
                    denied = e.DeniedAccess
                })
                .ToList();

            // The rule and event counts are taken after the caps, so 75 rules report
            // policyRuleCount 60; a missing default enforcement becomes an empty string rather
            // than "Unknown".
            var payload = new
            {
                capturedUtc = DateTime.UtcNow,
                targetMachine = _main?.TargetMachine,
                deviceControl = new
                {
                    deviceControlState = status?.DeviceControlState ?? Unknown,
                    deviceControlDefaultEnforcement = status?.DeviceControlDefaultEnforcement ?? "",
                    policyGroupCount = groups.Count,
                    policyRuleCount = rules.Count,
                    eventCount = events.Count,
                    policyGroups = groups,
                    policyRules = rules,
                    recentDeviceEvents = events
                }
            };
            return SerializeCompact(payload);
        }
    }
}
