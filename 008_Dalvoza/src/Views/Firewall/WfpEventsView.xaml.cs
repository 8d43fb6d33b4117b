using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Dalvoza.ViewModels;

namespace Dalvoza.Views.Firewall;

/// <summary>Firewall ▸ WFP events — the block/allow audit trail.</summary>
public partial class WfpEventsView : UserControl
{
    private readonly WfpEventsViewModel _vm = new();

    public WfpEventsView()
    {
        InitializeComponent();
        DataContext = _vm;
        // The same two commands are copied by Copy_Click; change both together so the shown text
        // matches what is copied.
        CommandBox.Text = "auditpol /set /subcategory:\"Filtering Platform Connection\" /failure:enable /success:enable\r\nauditpol /set /subcategory:\"Filtering Platform Packet Drop\" /failure:enable";
    }

    /// <summary>
    /// Loads the collected events unless some are already shown or the guidance is showing,
    /// so switching back does not re-read the log.
    /// </summary>
    public void EnsureLoaded()
    {
        // An empty list with no guidance means nothing has been loaded yet; the load is
        // fire-and-forget, so a second call before it finishes starts another load.
        if (_vm.Events.Count == 0 && !_vm.ShowGuidance)
        {
            _ = _vm.LoadAsync();
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = _vm.LoadAsync();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CRLF separates the two commands so each lands on its own line when pasted into a
            // console.
            Clipboard.SetText("auditpol /set /subcategory:\"Filtering Platform Connection\" /failure:enable /success:enable\r\nauditpol /set /subcategory:\"Filtering Platform Packet Drop\" /failure:enable");
        }
        catch (ExternalException)
        {
            // Clipboard busy — non-critical.
        }
    }

    private void Link_Navigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the address to the default browser; without it Process.Start would
        // try to run the address as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true,
        });
        // Marking the event handled stops the Hyperlink from trying to navigate inside the host
        // itself.
        e.Handled = true;
    }
}
