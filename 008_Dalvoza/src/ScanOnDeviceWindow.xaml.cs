/*
 * Asks for a device and a local install folder, then turns them into an administrative-share UNC
 * path. ScanPath is set and the dialog closes with true only when that conversion succeeds.
 */
using System.Collections.Generic;
using System.Windows;
using Wpf.Ui.Controls;
using Dalvoza.Services;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Dalvoza;

public partial class ScanOnDeviceWindow : FluentWindow
{
    /// <summary>
    /// The UNC path to scan (e.g. \\DEVICE-01\C$\Program Files\Contoso) once the user clicked
    /// Scan; null if the dialog was cancelled.
    /// </summary>
    public string ScanPath { get; private set; }

    public ScanOnDeviceWindow(string applicationName, IReadOnlyList<string> devices, string installFolder)
    {
        InitializeComponent();
        DragTitleBar.Attach(this);
        TitleText.Text = "Scan " + applicationName;
        DeviceBox.ItemsSource = devices;
        // The first device is preselected when the list has any; otherwise the box starts empty.
        if (devices.Count > 0) DeviceBox.SelectedIndex = 0;
        FolderBox.Text = AppControlPolicyComparerService.NormalizeDevicePath(installFolder);
    }

    /// <summary>
    /// Device + folder ("C:\Program Files\Contoso") -> UNC admin share
    /// (\\Device\C$\Program Files\Contoso). Needs admin rights on the target device.
    /// </summary>
    public static string ToSharePath(string device, string folder)
    {
        // Leading backslashes are removed, so "\\PC1" and "PC1" give the same result.
        device = (device ?? "").Trim().TrimStart('\\');
        folder = (folder ?? "").Trim().Trim('"');
        // The folder must begin with a drive letter and a colon, so relative paths and UNC paths
        // return null.
        if (device.Length == 0 || folder.Length < 2 || folder[1] != ':' || !char.IsLetter(folder[0]))
            return null;
        // For example, device "PC1" and folder "c:\Apps" give "\\PC1\C$\Apps", with the drive
        // letter upper-cased and the colon replaced by the share's dollar sign.
        return $"\\\\{device}\\{char.ToUpperInvariant(folder[0])}${folder.Substring(2)}";
    }

    private void Scan_Click(object sender, RoutedEventArgs e)
    {
        string path = ToSharePath(DeviceBox.Text, FolderBox.Text);
        if (path == null)
        {
            MessageBox.Show(this, "Enter a device name and a folder that starts with a drive letter, " +
                                  "for example C:\\Program Files\\Contoso.",
                "Scan an application", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ScanPath = path;
        // Setting DialogResult closes the dialog; ScanPath is assigned first so the caller can
        // read it afterwards.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
