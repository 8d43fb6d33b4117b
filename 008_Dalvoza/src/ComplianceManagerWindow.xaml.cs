/*
 * Hosts a Fluent window whose constructor only loads its XAML layout.
 */
using Wpf.Ui.Controls;

namespace Dalvoza;

public partial class ComplianceManagerWindow : FluentWindow
{
    public ComplianceManagerWindow()
    {
        InitializeComponent();
    }
}
