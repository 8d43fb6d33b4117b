/*
 * Builds an App Control policy for one application group once, in the constructor, and keeps its
 * XML in _policyXml for the Copy and Save buttons. Append and supplemental save go back to the
 * view model instead. Append merges the group into a policy file the admin picks, after a guard
 * check, a confirmation and a backup. Supplemental save builds new XML against the base policy ID
 * chosen on the page. Append and both saves first pass the enterprise export check, and failures
 * from building, merging or writing are shown in StatusText.
 */
using System;
using System.IO;
using System.Windows;
using Dalvoza.Services;
using Dalvoza.ViewModels;

namespace Dalvoza;

/// <summary>
/// Shows the App Control policy built for one application group and lets the admin copy, save or
/// append it.
/// </summary>
public partial class ApplicationRulesWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly AdvancedHuntingViewModel _ah;
    private readonly Dalvoza.Decisions.AdvancedHuntingApplicationGroup _group;
    /// <summary>
    /// Stays empty when the build finds no rules or throws, and that empty value is what makes Copy
    /// and Save do nothing.
    /// </summary>
    private string _policyXml = "";

    public ApplicationRulesWindow(AdvancedHuntingViewModel ah, Dalvoza.Decisions.AdvancedHuntingApplicationGroup group)
    {
        InitializeComponent();
        Dalvoza.Services.DragTitleBar.Attach(this);
        _ah = ah;
        _group = group;

        // The version is added only when it is non-empty: "Viewer" with "2.1" gives "Viewer 2.1",
        // and with an empty version just "Viewer".
        TitleText.Text = group.ApplicationName + (group.Version.Length > 0 ? " " + group.Version : "");
        SummaryText.Text = $"{group.FileCount:N0} file(s), {group.EventCount:N0} event(s) on {group.DeviceCount:N0} device(s). " +
                           $"Rules needed: {group.RuleSummary}. " +
                           "Rules follow your Rule level order; a hash is used only when nothing safer fits the file.";
        FilesGrid.ItemsSource = group.Files;

        try
        {
            // Build errors are caught below, so the window still opens with the file list and
            // shows the error in the status line.
            var result = ah.BuildApplicationPolicy(group);
            if (result.HasRules)
            {
                _policyXml = result.PolicyXml;
                XmlBox.Text = _policyXml;
                StatusText.Text = $"{result.RuleCount:N0} rule(s)" +
                                  (result.SkippedManualReview > 0 ? $", {result.SkippedManualReview:N0} file(s) need manual review." : ".");
            }
            else
            {
                XmlBox.Text = "";
                StatusText.Text = $"No usable rules for this application ({result.SkippedManualReview:N0} need manual review). Scan it on a device for the real signing details.";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not build the policy: " + ex.Message;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to copy when the build produced no rules.
        if (_policyXml.Length == 0) return;
        Clipboard.SetText(_policyXml);
        StatusText.Text = "Copied.";
    }

    private void Append_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add rules to App Control policy",
            Filter = "App Control policy XML (*.xml)|*.xml|All Files|*.*"
        };
        // ShowDialog returns null or false on cancel, so only an explicit true continues.
        if (dialog.ShowDialog(this) != true) return;

        // Refuse files the policy guard rejects before anything is changed.
        var guard = PolicyFileBackup.CheckCanAppend(dialog.FileName);
        if (guard != null)
        {
            StatusText.Text = "Policy not updated: " + guard;
            return;
        }

        if (MessageBox.Show(this,
                $"Add the rules for {_group.ApplicationName} to {System.IO.Path.GetFileName(dialog.FileName)}? " +
                "A copy of the original is saved next to it, the PolicyID is kept and the version is bumped.",
                "Add to policy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        // Back the policy up before merging; the copy is kept only when rules were added.
        string? backupPath = null;
        try
        {
            backupPath = PolicyFileBackup.CreateBackup(dialog.FileName);
            var result = _ah.AppendApplicationToPolicy(_group, dialog.FileName);
            // The merge reports success only through a message starting with "Added". Any other
            // message means the policy was left unchanged, so the backup is removed.
            if (result.StartsWith("Added", StringComparison.Ordinal))
                result += " Original copied to " + System.IO.Path.GetFileName(backupPath!) + ".";
            else
                PolicyFileBackup.TryDelete(backupPath); // nothing changed; drop the redundant copy
            StatusText.Text = result;
        }
        catch (Exception ex)
        {
            // The merge failed; drop the backup copy and report the error.
            PolicyFileBackup.TryDelete(backupPath);
            // backupPath is still null here if CreateBackup itself threw.
            StatusText.Text = "Policy not updated: " + ex.Message;
        }
    }

    /// <summary>Saves the policy shown as a new XML file.</summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_policyXml.Length == 0) return;
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        SaveXml(_policyXml, _group.ApplicationName, "Save App Control policy", "Saved");
    }

    /// <summary>
    /// Builds the application's rules as a supplemental policy on the base chosen on the Advanced
    /// Hunting page and saves it.
    /// </summary>
    private void SaveSupplemental_Click(object sender, RoutedEventArgs e)
    {
        if (!EnterpriseUiPolicy.EnsureExportAllowed(this)) return;
        try
        {
            // Read once, so the same ID is used to build the policy and to choose the status note.
            var basePolicyId = _ah.EffectiveBasePolicyId;
            var result = _ah.BuildApplicationSupplemental(_group, basePolicyId);
            if (!result.HasRules)
            {
                StatusText.Text = $"No usable rules for a supplemental policy ({result.SkippedManualReview:N0} need manual review).";
                return;
            }
            // A supplemental policy built on the AllowAll placeholder must have its BasePolicyID
            // replaced. The status therefore warns instead of naming the base. Case is ignored
            // because the IDs are compared as text.
            var note = string.Equals(basePolicyId, AdvancedHuntingViewModel.AllowAllBasePolicyId, StringComparison.OrdinalIgnoreCase)
                ? " Its base is the SDK AllowAll ID - REPLACE the BasePolicyID before deploying."
                : $" Base policy {basePolicyId}.";
            SaveXml(result.PolicyXml, _group.ApplicationName + " supplemental", "Save supplemental App Control policy",
                $"{result.RuleCount:N0} rule(s) saved as a supplemental policy:", note);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not build the supplemental policy: " + ex.Message;
        }
    }

    private void SaveXml(string xml, string suggestedName, string title, string done, string note = "")
    {
        // Cleans only the suggested name, not the path the user finally picks: "App: Viewer/x"
        // becomes "App_ Viewer_x".
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) suggestedName = suggestedName.Replace(c, '_');
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = "App Control policy XML (*.xml)|*.xml|All Files|*.*",
            DefaultExt = ".xml",
            FileName = suggestedName + ".xml"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Overwrites an existing file. Encoding.UTF8 writes a byte order mark before the XML.
            File.WriteAllText(dialog.FileName, xml, System.Text.Encoding.UTF8);
            // With done "Saved" and file "Viewer.xml" this gives "Saved Viewer.xml." followed by
            // the note. Each note starts with its own space.
            StatusText.Text = $"{done} {System.IO.Path.GetFileName(dialog.FileName)}.{note}";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Policy not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Closing discards the built XML; nothing is saved automatically.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
