using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.Services.Demo;
using Dalvoza.ViewModels;
using Microsoft.Win32;

namespace Dalvoza.Views.AppControl;

/// <summary>
/// Policies ▸ New App Control policy ▸ <c>AllowApplications</c> — turns the block / audit
/// events an existing policy produced into a ready-to-deploy allow-only policy.
/// </summary>
public partial class AllowApplicationsView : UserControl
{
    private readonly AllowApplicationsViewModel _vm;

    public AllowApplicationsView()
    {
        // The view model is created before InitializeComponent so it exists when the markup is
        // loaded and DataContext is set.
        _vm = new AllowApplicationsViewModel();
        InitializeComponent();
        DataContext = _vm;
        DemoAffordance.Apply(DemoButton);
    }

    /// <summary>
    /// Returns the current block / audit events. Set by the hosting view so the page can
    /// re-read the events once they have been collected.
    /// </summary>
    public Func<IEnumerable<AdvancedHuntingEvent>>? EventSource { get; set; }

    /// <summary>
    /// Re-reads the block / audit events from <see cref="EventSource"/> and hands them to the view model.
    /// </summary>
    public void RefreshIfDataAvailable() => _vm.RefreshIfDataAvailable(EventSource?.Invoke());

    private void Demo_Click(object sender, RoutedEventArgs e) =>
        _vm.Load(AppControlDemoData.Events(), withDemoFlag: true);

    private void Generate_Click(object sender, RoutedEventArgs e) => _vm.GeneratePolicy();

    private void Save_Click(object sender, RoutedEventArgs e) => SavePolicy();

    /// <summary>
    /// Writes the generated XML to disk and compiles it, reporting the resulting file or
    /// the compiler's error.
    /// </summary>
    private async void Compile_Click(object sender, RoutedEventArgs e)
    {
        // Compiling always works from a saved file, so cancelling the dialog or a failed write
        // ends here without compiling.
        string? xmlPath = SavePolicy();
        if (xmlPath is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread, which ReportResult needs because it
        // updates bound state.
        var result = await CiPolicyCompilerService.CompileAsync(xmlPath).ConfigureAwait(true);
        _vm.ReportResult(result.Success
            ? "Compiled to " + result.CipFilePath
            : "Compilation failed: " + result.ErrorMessage + Environment.NewLine + result.Output);
    }

    /// <summary>Saves the generated policy XML; returns the chosen path or null if cancelled.</summary>
    private string? SavePolicy()
    {
        // Nothing has been generated yet, so no dialog is shown and callers treat this like a
        // cancel.
        if (string.IsNullOrWhiteSpace(_vm.GeneratedPolicyXml))
        {
            return null;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save App Control allow policy",
            Filter = "App Control policy (*.xml)|*.xml|All files (*.*)|*.*",
            DefaultExt = ".xml",
            FileName = SuggestFileName(),
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        try
        {
            // Any write error is reported in the page and turned into null instead of escaping the
            // click handler.
            System.IO.File.WriteAllText(dialog.FileName, _vm.GeneratedPolicyXml);
            _vm.ReportResult("Saved to " + dialog.FileName);
            return dialog.FileName;
        }
        catch (Exception ex)
        {
            _vm.ReportResult("Could not save the policy: " + ex.Message);
            return null;
        }
    }

    private string SuggestFileName()
    {
        // With no application selected, the suggestion becomes "Dalvoza-Allow-application.xml".
        string name = _vm.SelectedApplication?.ProductDisplay ?? "application";
        // Product names can contain characters such as ':' or '/', which each become '_' so the
        // name is valid on disk.
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return $"Dalvoza-Allow-{name}.xml";
    }
}
