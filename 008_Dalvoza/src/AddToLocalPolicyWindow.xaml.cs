/*
 * Dialog for adding a rule for one observed file to a deployed App Control policy. The user picks
 * a policy, rule level, action, scenario, optional signer and customisation values, sees the
 * rebuilt policy XML as a preview, and then applies it. The constructor fills the combos, then
 * syncs the customisation fields and builds the first preview. Selection and text handlers all
 * lead to UpdatePreview, and the _syncingFields flag keeps programmatic field resets from
 * re-entering it. On success, Apply stores Result, can run a CiTool refresh, and closes with
 * DialogResult true.
 */
namespace Dalvoza;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalvoza.Models;
using Dalvoza.Services;

/// <summary>Adds a rule permitting a file to the machine's deployed App Control policy.</summary>
public partial class AddToLocalPolicyWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// The event describing the file the rule is for. It is set once, is never null, and every
    /// loader, preview and apply step reads it.
    /// </summary>
    private readonly AdvancedHuntingEvent _target;

    /// <summary>
    /// Set as soon as ApplyAsync returns, whether or not it succeeded. It stays null if apply was
    /// never run or threw.
    /// </summary>
    public LocalPolicyRuleResult? Result { get; private set; }

    /// <summary>True while field text is being set programmatically, so the handlers
    /// reacting to user edits do not fire for it.</summary>
    private bool _syncingFields;

    public AddToLocalPolicyWindow(AdvancedHuntingEvent target)
    {
        _target = target ?? throw new ArgumentNullException(nameof(target));
        InitializeComponent();
        DragTitleBar.Attach(this, true);

        TargetSummary.Text = Describe(target);
        LoadPolicies();
        LoadLevels();
        LoadSigners();
        // Index 1 is the Ape scenario and index 0 is Development, the same mapping
        // SelectedScenario reads back.
        ScenarioCombo.SelectedIndex = LocalPolicyRuleService.InferScenarioFor(target) == RuleScenario.Ape ? 1 : 0;
        // These explicit calls make the fields and preview match the final selections, whatever
        // the selection handlers did while the combos were being filled.
        SyncCustomisationFields();
        UpdatePreview();
    }

    private void LoadPolicies()
    {
        var policies = LocalPolicyRuleService.EnumeratePolicies();
        PolicyCombo.ItemsSource = policies;

        // The first editable policy is preselected. If there is none, Apply stays disabled and the
        // status says whether nothing is deployed or every policy is signed.
        var editable = policies.FirstOrDefault(p => p.IsEditable);
        if (editable != null)
        {
            PolicyCombo.SelectedItem = editable;
            return;
        }

        ApplyButton.IsEnabled = false;
        StatusText.Text = policies.Count == 0
            ? "No App Control policies are deployed on this machine."
            : "Every deployed policy is signed, so none can be rebuilt in place.";
    }

    private void LoadLevels()
    {
        var options = RuleLevelAdvisor.Describe(_target);
        LevelCombo.ItemsSource = options;

        // The recommended level comes first, then the first available one. If neither exists,
        // SelectedItem is null and the preview stays empty.
        var recommended = options.FirstOrDefault(o => o.IsRecommended)
                          ?? options.FirstOrDefault(o => o.IsAvailable);
        LevelCombo.SelectedItem = recommended;
    }

    private void LoadSigners()
    {
        var usable = _target.Signers.Where(s => s.IsUsable).ToList();
        // The panel also appears for a single signer when that signer came from an embedded
        // signature, so the user can confirm the recovered certificate.
        var hasChain = usable.Any(s => s.Source == SignerSource.EmbeddedSignature);

        // A file that names one signer needs no choice presented.
        if (usable.Count < 2 && !hasChain)
        {
            SignerPanel.Visibility = Visibility.Collapsed;
            return;
        }

        SignerCombo.ItemsSource = usable;
        // The default is a signer not taken from an embedded signature, falling back to the first
        // usable one. For example, with one embedded-signature signer, that signer is selected and
        // the recovered-copy message is shown.
        SignerCombo.SelectedItem = usable.FirstOrDefault(s => s.Source != SignerSource.EmbeddedSignature)
                                   ?? usable[0];
        SignerDetail.Text = usable.Count > 1
            ? "This file has more than one signer. The rule anchors to the chain selected here."
            : "This signer was recovered from a copy of the file on this machine. Confirm it is the " +
              "certificate you intend to trust before applying the rule.";
        SignerPanel.Visibility = Visibility.Visible;
    }

    /// <summary>The publisher identity the rule will anchor to, or null for the file's own.</summary>
    private AdvancedHuntingSigner? SelectedSigner() =>
        SignerPanel?.Visibility == Visibility.Visible
            ? SignerCombo?.SelectedItem as AdvancedHuntingSigner
            : null;

    private void PolicyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the selected policy's file path beneath the combo.
        if (PolicyCombo.SelectedItem is LocalPolicyTarget policy)
            PolicyDetail.Text = policy.Path;
        UpdatePreview();
    }

    private void Option_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The customisation fields are reset to the new level's defaults before previewing, so
        // manual edits are discarded when an option changes.
        SyncCustomisationFields();
        UpdatePreview();
    }

    /// <summary>Reacts to edits in the customisation fields so the preview and the wildcard
    /// warning reflect what is being authorised, rather than only what the level implies.</summary>
    private void Customisation_Changed(object sender, TextChangedEventArgs e)
    {
        // Programmatic resets in SyncCustomisationFields raise TextChanged too, and are ignored
        // here.
        if (_syncingFields)
            return;
        UpdatePreview();
    }

    /// <summary>
    /// Matches the customisation widgets to the chosen level and resets each field to its
    /// default for that level.
    /// </summary>
    private void SyncCustomisationFields()
    {
        // Returns early until a level is chosen and the controls exist, which can happen while the
        // window is still initialising.
        if (LevelCombo?.SelectedItem is not RuleLevelOption option || MatchBox is null)
            return;
        if (_syncingFields)
            return;

        // Setting Text below raises TextChanged synchronously. The flag mutes
        // Customisation_Changed, and the finally block clears it even if a step throws.
        _syncingFields = true;
        try
        {
            var level = option.Level;

            MatchPanel.Visibility = LocalPolicyRuleService.SupportsWildcard(level)
                ? Visibility.Visible
                : Visibility.Collapsed;

            var showVersions = LocalPolicyRuleService.SupportsVersionRange(level);
            MinVersionPanel.Visibility = showVersions ? Visibility.Visible : Visibility.Collapsed;
            MaxVersionPanel.Visibility = showVersions ? Visibility.Visible : Visibility.Collapsed;

            // A FilePath level defaults to the file's folder pattern. Other levels default to the
            // original file name, or the file name when that is blank.
            MatchBox.Text = level == LocalRuleLevel.FilePath
                ? DefaultPathPattern()
                : Blank(_target.OriginalFileName, _target.FileName);
            MinVersionBox.Text = level == LocalRuleLevel.FileVersion ? Blank(_target.FileVersion, "0.0.0.0") : "0.0.0.0";
            MaxVersionBox.Text = string.Empty;
        }
        finally
        {
            _syncingFields = false;
        }
    }

    /// <summary>The folder the file resolves to, with a trailing wildcard.</summary>
    private string DefaultPathPattern()
    {
        if (string.IsNullOrWhiteSpace(_target.FolderPath))
            return string.Empty;
        // For example, "C:\Tools\" becomes "C:\Tools\*". An empty folder gives an empty pattern,
        // which CurrentCustomisation turns into null.
        return _target.FolderPath.TrimEnd('\\') + "\\*";
    }

    /// <summary>The wildcard, version range and scenario currently chosen.</summary>
    private RuleCustomisation CurrentCustomisation()
    {
        var option = LevelCombo?.SelectedItem as RuleLevelOption;
        // Without a chosen level there is nothing to customise.
        if (option is null)
            return RuleCustomisation.None;

        var level = option.Level;
        // A value is passed only for levels that accept a wildcard. Blank text becomes null and
        // other text is trimmed.
        var wildcard = LocalPolicyRuleService.SupportsWildcard(level) ? NullIfBlank(MatchBox?.Text) : null;

        var showVersions = LocalPolicyRuleService.SupportsVersionRange(level);
        var minimum = showVersions ? NullIfBlank(MinVersionBox?.Text) : null;
        var maximum = showVersions ? NullIfBlank(MaxVersionBox?.Text) : null;

        return new RuleCustomisation(wildcard, minimum, maximum, SelectedScenario(), SelectedSigner());
    }

    private RuleScenario SelectedScenario() =>
        ScenarioCombo?.SelectedIndex == 1 ? RuleScenario.Ape : RuleScenario.Development;

    private void UpdatePreview()
    {
        // Guards against selection events raised before every control has been created.
        if (PolicyCombo is null || LevelCombo is null || ActionCombo is null || PreviewBox is null)
            return;
        // The level description is updated before the policy checks, so it refreshes even when no
        // preview can be built.
        if (LevelCombo.SelectedItem is RuleLevelOption levelSelection)
            LevelDetail.Text = "Authorises: " + levelSelection.Matches;

        if (PolicyCombo.SelectedItem is not LocalPolicyTarget policy ||
            LevelCombo.SelectedItem is not RuleLevelOption levelOption)
        {
            PreviewBox.Text = string.Empty;
            return;
        }

        if (!policy.IsEditable)
        {
            // A non-editable policy shows its blocked reason in place of XML and disables Apply.
            ShowUnavailable(policy.BlockedReason);
            return;
        }

        var customisation = CurrentCustomisation();
        // The warning is computed from the same customisation that the preview uses.
        UpdateBreadthWarning(levelOption.Level, customisation);

        var result = LocalPolicyRuleService.Preview(
            policy.Path, _target, levelOption.Level, SelectedAction(), customisation);

        // Apply is enabled only when the preview succeeded and produced XML. Any other outcome
        // shows the service's message.
        if (result.Success && result.PolicyXml != null)
        {
            PreviewBox.Text = result.PolicyXml;
            StatusText.Text = string.Empty;
            ApplyButton.IsEnabled = true;
            ScrollToRule(result.RuleId);
        }
        else
        {
            ShowUnavailable(result.Message);
        }
    }

    /// <summary>Scrolls the read-only preview to the generated rule and selects its identifier,
    /// so the reader lands on the change being made rather than at the start of a long policy.</summary>
    private void ScrollToRule(string? ruleId)
    {
        if (string.IsNullOrWhiteSpace(ruleId))
            return;

        // Ordinal search for the first occurrence of the rule identifier in the preview text.
        var index = PreviewBox.Text.IndexOf(ruleId, StringComparison.Ordinal);
        if (index < 0)
            return;

        var line = PreviewBox.GetLineIndexFromCharacterIndex(index);
        PreviewBox.Select(index, ruleId.Length);

        // Leaves a few lines of context above the rule.
        PreviewBox.ScrollToLine(Math.Max(0, line - 6));
    }

    /// <summary>
    /// Says, in plain terms, what a customisation widens the rule to. Quiet when no wildcard is used.
    /// </summary>
    private void UpdateBreadthWarning(LocalRuleLevel level, RuleCustomisation customisation)
    {
        var warning = DescribeBreadth(level, customisation);
        BreadthWarning.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
        if (warning is not null)
            BreadthWarningText.Text = warning;
    }

    private string? DescribeBreadth(LocalRuleLevel level, RuleCustomisation customisation)
    {
        // No warning is given for an exact match.
        if (!customisation.IsWildcard)
            return null;

        var pattern = customisation.MatchValue ?? string.Empty;
        // Only a pattern that is exactly "*" after trimming counts as stand-alone. "C:\Tools\*"
        // gets the path-specific message.
        var standAlone = pattern.Trim() == "*";
        if (standAlone)
        {
            return level == LocalRuleLevel.FilePath
                ? "'*' matches every path on the machine. This authorises anything, anywhere."
                : "'*' matches every file name. This authorises any file, whatever it is called.";
        }

        return level == LocalRuleLevel.FilePath
            ? $"'{pattern}' matches every file under that path. If any part of it is writable by standard " +
              "users, this authorises whatever they put there."
            : $"'{pattern}' matches every file with a name fitting that pattern, not just " +
              $"'{Blank(_target.OriginalFileName, _target.FileName)}'.";
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string Blank(string? preferred, string fallback) =>
        !string.IsNullOrWhiteSpace(preferred) ? preferred : fallback ?? string.Empty;

    private void ShowUnavailable(string reason)
    {
        // The preview box doubles as the place where the reason is shown.
        PreviewBox.Text = reason;
        StatusText.Text = string.Empty;
        ApplyButton.IsEnabled = false;
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (PolicyCombo.SelectedItem is not LocalPolicyTarget policy ||
            LevelCombo.SelectedItem is not RuleLevelOption levelOption)
        {
            return;
        }

        // The user must confirm before the deployed policy is replaced. Anything other than OK
        // leaves the dialog unchanged.
        var confirm = MessageBox.Show(
            this,
            $"This will rebuild '{policy.Name}' with the new rule and replace the deployed policy.\n\n" +
            "The current policy is backed up first.\n\nContinue?",
            "Add rule to local policy",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.OK)
            return;

        // Disabled during the await so a second click cannot start another rebuild.
        ApplyButton.IsEnabled = false;
        StatusText.Text = "Rebuilding policy...";

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the status and button updates
            // that follow need.
            var result = await LocalPolicyRuleService.ApplyAsync(
                policy.Path,
                _target,
                levelOption.Level,
                SelectedAction(),
                CurrentCustomisation()).ConfigureAwait(true);

            // Stored before the success check, so a caller sees failed results too.
            Result = result;

            // On failure the window stays open with the message and Apply re-enabled so the user
            // can retry.
            if (!result.Success)
            {
                StatusText.Text = result.Message;
                ApplyButton.IsEnabled = true;
                return;
            }

            var refreshNote = string.Empty;
            if (RefreshAfterApply.IsChecked == true)
            {
                // RefreshPolicyAsync writes to StatusText only when something goes wrong. Clearing
                // it first means any text left afterwards is a refresh problem, which is captured
                // as the note.
                StatusText.Text = string.Empty;
                await RefreshPolicyAsync().ConfigureAwait(true);
                refreshNote = StatusText.Text;
            }

            // The backup path and any refresh note are appended, and the icon becomes a warning
            // when the refresh reported a problem.
            MessageBox.Show(
                this,
                result.Message + (result.BackupPath == null ? string.Empty : "\n\nPrevious policy backed up to:\n" + result.BackupPath) +
                (string.IsNullOrEmpty(refreshNote) ? string.Empty : "\n\n" + refreshNote),
                "Rule added",
                MessageBoxButton.OK,
                string.IsNullOrEmpty(refreshNote) ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // Setting DialogResult closes the dialog and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // An exception from the apply or refresh path leaves the dialog open with Apply
            // re-enabled.
            StatusText.Text = "The rule could not be applied: " + ex.Message;
            ApplyButton.IsEnabled = true;
        }
    }

    private async System.Threading.Tasks.Task RefreshPolicyAsync()
    {
        try
        {
            // CiTool.exe is looked up in the system folder. If it is missing, the rebuilt policy
            // takes effect only after a restart.
            var citool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "CiTool.exe");
            if (!File.Exists(citool))
            {
                StatusText.Text = "Policy rebuilt. CiTool.exe is not present, so restart to apply it.";
                return;
            }

            // Runs without a shell or console window. Process.Start can return null, which is
            // handled below.
            var process = Process.Start(new ProcessStartInfo(citool, "--refresh")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process == null)
            {
                StatusText.Text = "Policy rebuilt, but CiTool.exe could not be started, so restart to apply it.";
                return;
            }

            // Awaits the exit without blocking the UI. A successful refresh leaves StatusText as
            // the caller cleared it.
            await process.WaitForExitAsync().ConfigureAwait(true);
            if (process.ExitCode != 0)
                StatusText.Text = $"Policy rebuilt, but the refresh exited with code {process.ExitCode}, so restart to apply it.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Policy rebuilt, but the refresh failed: " + ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private LocalRuleAction SelectedAction() =>
        ActionCombo.SelectedIndex == 1 ? LocalRuleAction.Deny : LocalRuleAction.Allow;

    private static string Describe(AdvancedHuntingEvent target)
    {
        // Prefers the original file name and falls back to the file name. A blank publisher is
        // shown as "unsigned".
        var name = string.IsNullOrWhiteSpace(target.OriginalFileName) ? target.FileName : target.OriginalFileName;
        var publisher = string.IsNullOrWhiteSpace(target.PublisherName) ? "unsigned" : target.PublisherName;
        return $"{name}  •  {publisher}  •  observed on {target.DeviceName}";
    }
}
