/*
 * Wraps a view model that is created before InitializeComponent and set as DataContext. Handlers
 * feed it events, from EventSource or from demo data, ask it to generate a deny policy, and then
 * save or compile its GeneratedPolicyXml. Compile first saves through SavePolicy and compiles only
 * the file that was written. Save and compile outcomes both go back through ReportCompileResult.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dalvoza.Models;
using Dalvoza.Services;
using Dalvoza.Services.Demo;
using Dalvoza.ViewModels;
using Microsoft.Win32;

namespace Dalvoza.Views.AppControl;

public partial class BlockApplicationsView : UserControl
{
    private readonly BlockApplicationsViewModel _vm;

    public BlockApplicationsView()
    {
        _vm = new BlockApplicationsViewModel();
        InitializeComponent();
        DataContext = _vm;
        DemoAffordance.Apply(DemoButton);
    }

    /// <summary>Supplies the advanced-hunting events that prefill the list.</summary>
    public Func<IEnumerable<AdvancedHuntingEvent>>? EventSource { get; set; }

    /// <summary>
    /// A null EventSource passes null through to the view model.
    /// </summary>
    public void RefreshIfDataAvailable() => _vm.RefreshIfDataAvailable(EventSource?.Invoke());

    private void Demo_Click(object sender, RoutedEventArgs e) => _vm.Load(AppControlDemoData.Events(), isSample: true);

    private void Generate_Click(object sender, RoutedEventArgs e) => _vm.GeneratePolicy();

    private void Save_Click(object sender, RoutedEventArgs e) => SavePolicy();

    private async void Compile_Click(object sender, RoutedEventArgs e)
    {
        // The compiler works on a file on disk, so an empty policy or a cancelled dialog ends the
        // compile here.
        var path = SavePolicy();
        if (path is null) return;

        var result = await CiPolicyCompilerService.CompileAsync(path);
        _vm.ReportCompileResult(result.Success,
            result.Success
                ? $"Compiled to {result.CipFilePath}"
                : $"Compilation failed: {result.ErrorMessage}{Environment.NewLine}{result.Output}");
    }

    /// <summary>
    /// Saves the generated policy and returns its path, or null when the
    /// user cancels or nothing has been generated.
    /// </summary>
    private string? SavePolicy()
    {
        if (string.IsNullOrWhiteSpace(_vm.GeneratedPolicyXml)) return null;

        var dialog = new SaveFileDialog
        {
            Title      = "Save App Control deny policy",
            Filter     = "App Control policy (*.xml)|*.xml|All files (*.*)|*.*",
            DefaultExt = ".xml",
            FileName   = SuggestFileName(),
        };
        if (dialog.ShowDialog() != true) return null;

        try
        {
            File.WriteAllText(dialog.FileName, _vm.GeneratedPolicyXml);
            _vm.ReportCompileResult(true, $"Saved to {dialog.FileName}");
            return dialog.FileName;
        }
        catch (Exception ex)
        {
            // A failed write is reported as a failed result and returns null, so Compile_Click
            // does not go on to compile.
            _vm.ReportCompileResult(false, $"Could not save the policy: {ex.Message}");
            return null;
        }
    }

    private string SuggestFileName()
    {
        var name = _vm.SelectedApplication?.ProductDisplay ?? "application";
        // Each character Windows forbids in file names becomes '_', so "Foo: Bar" gives
        // "Dalvoza-Deny-Foo_ Bar.xml".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return $"Dalvoza-Deny-{name}.xml";
    }
}
