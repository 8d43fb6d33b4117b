/*
 * Shows the SharePoint settings window, with the supplied view-model as the source for its
 * bindings; the close button just closes it.
 */
using System.Net.NetworkInformation;
using System.Windows;

namespace Dalvoza
{
    /// <summary>Window for SharePoint settings; binds to the supplied view-model.</summary>
    public partial class SharePointSettingsWindow : Wpf.Ui.Controls.FluentWindow
    {
        public SharePointSettingsWindow(object viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
