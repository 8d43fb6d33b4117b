/*
 * Lets an operator stage an exclusion for an ASR rule: it collects scope, duration, path and a
 * justification, and shows the apply and remove commands that AsrExclusionWriterService.BuildPlan
 * produces for them. The constructor normalises its inputs, loads the AsrExclusionPolicy once,
 * builds the duration choices from that policy and then draws the first preview. Every input
 * change calls RefreshPreview, which rebuilds the plan, adds a duplicate check from
 * AsrExclusionStore and enables Apply only when there are no errors and a justification is
 * present. Apply_Click builds the plan again and repeats the checks, then asks for confirmation.
 * The dialog runs no command itself; it returns the confirmed plan and justification through
 * ConfirmedPlan and Justification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dalvoza.Models;
using Dalvoza.Services;
using Wpf.Ui.Controls;

namespace Dalvoza;

/// <summary>
/// Dialog for adding an ASR exclusion.
/// </summary>
public partial class AsrExclusionDialog : FluentWindow
{
    /// <summary>
    /// Passed unchanged into every BuildPlan call, both for the preview and on apply.
    /// </summary>
    private readonly AsrManagementState _managementState;
    private readonly string _ruleGuid;
    private readonly string _ruleName;
    private readonly string _targetPath;
    private readonly string _processPath;
    /// <summary>
    /// Runs parallel to DurationBox.Items, so combo index i maps to hours at index i. A null entry
    /// stands for the permanent choice, so both collections must always be filled together.
    /// </summary>
    private readonly List<int?> _durationOptions = new();
    /// <summary>
    /// Loaded once in the constructor, so the duration choices, the notice banner and every plan
    /// all use the same policy snapshot.
    /// </summary>
    private readonly AsrExclusionPolicy _policy;

    /// <summary>Plan confirmed by the operator. Null until <see cref="Apply_Click"/> succeeds.</summary>
    public AsrExclusionPlan? ConfirmedPlan { get; private set; }

    /// <summary>
    /// Operator justification (required, non-empty). This is a <strong>local
    /// audit/reason label only</strong>. Set after a successful apply.
    /// </summary>
    public string Justification { get; private set; } = "";

    public AsrExclusionDialog(
        string ruleGuid,
        string ruleName,
        string? targetPath,
        string? processPath,
        AsrManagementState managementState)
    {
        InitializeComponent();
        // Null arguments become empty strings, so the later whitespace checks and BuildPlan never
        // receive null.
        _ruleGuid = ruleGuid ?? "";
        _ruleName = ruleName ?? "";
        _targetPath = targetPath ?? "";
        _processPath = processPath ?? "";
        _managementState = managementState;
        _policy = AsrExclusionPolicy.Load();

        RuleText.Text = string.IsNullOrWhiteSpace(_ruleName) ? "(unknown rule)" : _ruleName;
        RuleGuidText.Text = string.IsNullOrWhiteSpace(_ruleGuid) ? "(not reported by this event)" : _ruleGuid;
        ProcessText.Text = string.IsNullOrWhiteSpace(_processPath) ? "(not reported)" : _processPath;
        // The target path is preferred and the process path is the fallback. If both are empty the
        // box stays empty and BuildPlan judges the result.
        PathBox.Text = !string.IsNullOrWhiteSpace(_targetPath) ? _targetPath : _processPath;

        // Without a rule GUID there is nothing to scope per rule, so only the global scope can be
        // chosen.
        if (string.IsNullOrEmpty(_ruleGuid))
        {
            ScopePerRule.IsEnabled = false;
            ScopeGlobal.IsChecked = true;
        }

        // Must run before RefreshPreview, because ReadDuration reads DurationBox.SelectedIndex to
        // find the duration.
        BuildDurationOptions();
        RefreshPreview();
    }

    private void BuildDurationOptions()
    {
        DurationBox.Items.Clear();
        _durationOptions.Clear();

        // Temporary choices that satisfy the admin's AllowedDurationsHours.
        foreach (var h in _policy.AllowedDurationsHours)
        {
            _durationOptions.Add(h);
            DurationBox.Items.Add(new ComboBoxItem
            {
                Content = $"Temporary — {AsrExclusionPolicy.DescribeHours(h)}",
            });
        }

        if (_policy.AllowPermanent)
        {
            // The permanent choice is appended after all temporary ones and only when the policy
            // allows it.
            _durationOptions.Add(null);
            DurationBox.Items.Add(new ComboBoxItem { Content = "Permanent" });
        }

        // Selects the first choice. With no durations and no permanent option the index stays -1,
        // which ReadDuration treats as Permanent.
        DurationBox.SelectedIndex = _durationOptions.Count > 0 ? 0 : -1;

        // Policy / configuration-warning banner.
        var noticeParts = new List<string>();
        if (_policy.HasConfigurationWarning) noticeParts.Add(_policy.ConfigurationWarning);
        var policySummary = _policy.PolicySummary;
        if (!string.IsNullOrWhiteSpace(policySummary)) noticeParts.Add(policySummary);
        if (noticeParts.Count > 0)
        {
            // The configuration warning comes first, then the policy summary, separated by a blank
            // line.
            PolicyNoticeText.Text = string.Join("\n\n", noticeParts);
            PolicyNotice.Visibility = Visibility.Visible;
            if (_policy.HasConfigurationWarning)
            {
                // Stronger styling for a configuration warning.
                PolicyNotice.Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xB9, 0x00));
                PolicyNotice.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB9, 0x00));
            }
        }

        // Locks every input and replaces any warning or summary text with the blocked reason. The
        // Apply button is still left for RefreshPreview to set.
        if (_policy.IsExclusionCreationBlocked)
        {
            DurationBox.IsEnabled = false;
            PathBox.IsEnabled = false;
            JustificationBox.IsEnabled = false;
            ScopePerRule.IsEnabled = false;
            ScopeGlobal.IsEnabled = false;
            PolicyNoticeText.Text = _policy.BlockedReason;
            PolicyNotice.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Shared handler, so any edit to scope, duration, path or justification rebuilds the preview.
    /// </summary>
    private void Input_Changed(object sender, RoutedEventArgs e) => RefreshPreview();

    private void UseTarget_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_targetPath)) PathBox.Text = _targetPath;
    }

    private void UseProcess_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_processPath)) PathBox.Text = _processPath;
    }

    /// <summary>
    /// Replaces the path with its parent folder, for example C:\Tools\app.exe becomes C:\Tools. A
    /// root such as C:\ has no parent, so GetDirectoryName returns null and the box is left
    /// unchanged.
    /// </summary>
    private void UseFolder_Click(object sender, RoutedEventArgs e)
    {
        var current = PathBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(current)) return;
        try
        {
            var dir = Path.GetDirectoryName(current);
            if (!string.IsNullOrWhiteSpace(dir)) PathBox.Text = dir;
        }
        catch { /* keep existing value */ }
    }

    /// <summary>
    /// Reads the selected duration. For example, 24 hours picked at 10:00 UTC yields Temporary with
    /// an expiry of 10:00 UTC the next day. The expiry is taken at the moment of the call, so each
    /// caller gets its own timestamp.
    /// </summary>
    private (AsrExclusionKind kind, DateTime? expiresUtc) ReadDuration()
    {
        var idx = DurationBox.SelectedIndex;
        // An out-of-range selection, including -1, falls back to Permanent.
        if (idx < 0 || idx >= _durationOptions.Count)
            return (AsrExclusionKind.Permanent, null);
        var hours = _durationOptions[idx];
        if (!hours.HasValue) return (AsrExclusionKind.Permanent, null);
        return (AsrExclusionKind.Temporary, DateTime.UtcNow.AddHours(hours.Value));
    }

    private void RefreshPreview()
    {
        // Checked and changed events can fire during InitializeComponent, before the named
        // controls are assigned, so the method returns until they exist.
        if (PathBox is null || ApplyPreview is null || ApplyButton is null)
            return;
        var scope = ScopeGlobal.IsChecked == true
            ? AsrExclusionScope.Global
            : AsrExclusionScope.PerRule;
        var (kind, expiresUtc) = ReadDuration();
        var plan = AsrExclusionWriterService.BuildPlan(
            scope, kind, _ruleGuid, _ruleName, PathBox.Text,
            expiresUtc, _managementState, _policy);

        ApplyPreview.Text = string.IsNullOrWhiteSpace(plan.ApplyCommand)
            ? "(nothing to run)"
            : plan.ApplyCommand;
        RemovePreview.Text = string.IsNullOrWhiteSpace(plan.RemoveCommand)
            ? "(nothing to run)"
            : plan.RemoveCommand;

        // Copies are made so the duplicate error can be appended without changing the plan's own
        // lists.
        var warnings = new List<string>(plan.Warnings);
        var errors = new List<string>(plan.Errors);
        // The duplicate check uses the trimmed path, the same value Apply_Click tests.
        if (AsrExclusionStore.ExistsActive(scope, _ruleGuid, (PathBox.Text ?? "").Trim()))
            errors.Add(
                "An active exclusion for this exact rule, path and scope already exists. " +
                "Remove or let the existing one expire first - Defender stores a single entry " +
                "per rule and path, so a second one could not be tracked separately.");
        WarningsList.ItemsSource = warnings;
        ErrorsList.ItemsSource = errors;

        var justified = !string.IsNullOrWhiteSpace(JustificationBox.Text);
        var ok = errors.Count == 0;
        // Apply needs both an error-free plan and a non-whitespace justification.
        ApplyButton.IsEnabled = ok && justified;
        // Priority order: errors first, then the missing justification, then the expiry or
        // permanence note.
        FooterStatus.Text = ok
            ? justified
                ? kind == AsrExclusionKind.Temporary && expiresUtc.HasValue
                    ? $"Expires {expiresUtc.Value.ToLocalTime():g} (local time)."
                    : "This exclusion will not expire."
                : "A justification is required before this can be applied."
            : "Resolve the errors above to continue.";
    }

    /// <summary>
    /// Builds a fresh plan instead of reusing the preview, so the current inputs and a click-time
    /// expiry are used.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var scope = ScopeGlobal.IsChecked == true
            ? AsrExclusionScope.Global
            : AsrExclusionScope.PerRule;
        var (kind, expiresUtc) = ReadDuration();
        var plan = AsrExclusionWriterService.BuildPlan(
            scope, kind, _ruleGuid, _ruleName, PathBox.Text,
            expiresUtc, _managementState, _policy);

        if (!plan.CanApply)
        {
            // Redraws the preview so the operator sees why the plan cannot be applied.
            RefreshPreview();
            return;
        }

        // SECURITY: re-check the duplicate-guard right before applying. RefreshPreview
        // only blocks the Apply button; always evaluate again at the moment of the
        // write so a stale button state can never create a tracking-key collision.
        if (AsrExclusionStore.ExistsActive(scope, _ruleGuid, (PathBox.Text ?? "").Trim()))
        {
            RefreshPreview();
            return;
        }

        // Explicit confirmation with the exact commands.
        var confirmText = "This will change live Defender configuration on this device.\n\n"
                          + plan.ApplyCommand
                          + "\n\nApply this exclusion?";
        // When an owner is set, the message box is owned by this dialog. Cancel is the default
        // button in both branches.
        var choice = Owner is not null
            ? System.Windows.MessageBox.Show(this, confirmText, "Confirm ASR exclusion",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.Cancel)
            : System.Windows.MessageBox.Show(confirmText, "Confirm ASR exclusion",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.Cancel);
        // Any answer other than OK leaves the dialog open with ConfirmedPlan still null.
        if (choice != System.Windows.MessageBoxResult.OK) return;

        // Both results are set before DialogResult, which ends a modal dialog. The justification
        // is stored trimmed.
        ConfirmedPlan = plan;
        Justification = JustificationBox.Text?.Trim() ?? "";
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Ends the dialog with a false result, leaving ConfirmedPlan null and Justification empty.
        DialogResult = false;
        Close();
    }
}
