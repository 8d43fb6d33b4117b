/*
 * Lets the user choose which folders the local scan covers. The constructor wraps the default
 * roots in a view model that becomes the DataContext. The buttons add a picked folder or select or
 * clear every root, and the dialog closes successfully only once at least one root is selected.
 * LocalMachineScanRoot is the per-row item bound to each checkbox.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Dalvoza
{
    /// <summary>
    /// Root selector for the local Impact Scanner. Wpf.Ui FluentWindow.
    /// </summary>
    public partial class LocalMachineScanRootsWindow : FluentWindow
    {
        public LocalMachineScanRootsViewModel VM { get; }
        /// <summary>
        /// Left unassigned (null) unless Start succeeds; after Cancel the caller should rely on the
        /// dialog result instead.
        /// </summary>
        public IReadOnlyList<string> SelectedRoots { get; private set; }

        public LocalMachineScanRootsWindow(IEnumerable<string> defaultRoots)
        {
            InitializeComponent();
            Dalvoza.Services.DragTitleBar.Attach(this, true);
            VM = new LocalMachineScanRootsViewModel(defaultRoots);
            DataContext = VM;
        }

        private void AddCustom_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Add a folder to the impact scan" };
            // Blank folder names are ignored even when the picker returns true.
            if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            {
                VM.AddRoot(dlg.FolderName, true);
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // RaiseSummary is called once after the loop, not once per root.
            foreach (var r in VM.Roots) r.IsSelected = true;
            VM.RaiseSummary();
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in VM.Roots) r.IsSelected = false;
            VM.RaiseSummary();
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Snapshots the selected paths in the order of VM.Roots, so later changes to the list
            // do not affect the result.
            SelectedRoots = VM.Roots.Where(r => r.IsSelected).Select(r => r.Path).ToList();
            // With nothing selected, the dialog shows a message and stays open.
            if (SelectedRoots.Count == 0)
            {
                System.Windows.MessageBox.Show(this, "Pick at least one root to scan.", "Nothing selected",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>View-layer view of a scan root for checkbox binding.</summary>
    public sealed class LocalMachineScanRoot : INotifyPropertyChanged
    {
        private string _path;
        private bool _isSelected;

        public LocalMachineScanRoot(string path, bool isSelected)
        {
            _path = path;
            _isSelected = isSelected;
        }

        public string Path
        {
            get => _path;
            // The equality guard raises PropertyChanged only on a real change, so reassigning the
            // same value is silent.
            set { if (_path != value) { _path = value; OnPropertyChanged(); } }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
