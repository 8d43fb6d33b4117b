/*
 * Lets the user tick vendor/product entries from the parent Advanced Hunting view-model's catalog
 * and commit them as a KQL filter. The window owns a picker view-model built over the parent. That
 * view-model passes the parent's catalog, status and fetch command straight through, and re-raises
 * their change notifications so the window's bindings update. A filtered, sorted view over the
 * parent's collection drives the list, and the search text and the selected-only toggle re-run its
 * filter. Apply copies the include or exclude mode onto the parent and asks it to rewrite the KQL,
 * then the window closes with a true dialog result.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvoza.Models;
using Dalvoza.ViewModels;
using WpfCollectionViewSource = System.Windows.Data.CollectionViewSource;

namespace Dalvoza
{
    /// <summary>
    /// Advanced Hunting catalog picker: lists the vendor/product pairs held by the parent
    /// <see cref="AdvancedHuntingViewModel"/> and applies the ticked ones as a KQL filter.
    /// </summary>
    public partial class VendorProductPickerWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly AdvancedHuntingViewModel _parent;
        private readonly VendorProductPickerViewModel _vm;

        public VendorProductPickerWindow(AdvancedHuntingViewModel parent)
        {
            InitializeComponent();
            Services.DragTitleBar.Attach(this, true);
            _parent = parent;
            _vm = new VendorProductPickerViewModel(parent);
            DataContext = _vm;
        }

        /// <summary>
        /// Only entries that pass the current search and selected-only filter are ticked; hidden
        /// entries keep their state.
        /// </summary>
        private void SelectAllVisible_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _vm.FilteredView.OfType<VendorProductEntry>())
                item.IsSelected = true;
        }

        /// <summary>
        /// Like SelectAllVisible_Click, this touches only the entries the filtered view currently
        /// shows.
        /// </summary>
        private void ClearVisible_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _vm.FilteredView.OfType<VendorProductEntry>())
                item.IsSelected = false;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // The parent's flags and KQL are updated before the window closes; Cancel skips this,
            // so nothing on the parent changes.
            _vm.Apply();
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// View-model for the vendor/product catalog picker. Holds the search text, filter view, and include/exclude mode toggles.
    /// <para>
    /// Entries marked IsSelected in the picker are the ones that will be applied. Apply sets the parent's
    /// include or exclude flag from the picker mode, then calls ApplyVendorProductFilterToKql.
    /// </para>
    /// </summary>
    public sealed class VendorProductPickerViewModel : INotifyPropertyChanged
    {
        private readonly AdvancedHuntingViewModel _parent;
        private bool _pickerIncludeMode;
        private bool _pickerExcludeMode;
        private string _filterText = "";
        private bool _showSelectedOnly;
        /// <summary>
        /// Default view of the parent's VendorProducts collection, so the filter and sort are set
        /// on that shared view rather than on a private copy.
        /// </summary>
        private readonly ICollectionView _filteredView;

        public VendorProductPickerViewModel(AdvancedHuntingViewModel parent)
        {
            _parent = parent;

            // Each forwarded name matches a pass-through property below, so re-raising the same
            // name makes bindings on this view-model re-read it; Refresh also re-runs the filter
            // when the catalog changes.
            _parent.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is
                    nameof(AdvancedHuntingViewModel.VendorCatalogFetchedDisplay)
                    or nameof(AdvancedHuntingViewModel.VendorCatalogSummaryDisplay)
                    or nameof(AdvancedHuntingViewModel.IsBusy)
                    or nameof(AdvancedHuntingViewModel.StatusMessage))
                {
                    OnPropertyChanged(e.PropertyName);
                    Refresh();
                }
            };

            // Include mode is chosen when the parent includes, or when neither parent flag is set;
            // for example, parent false/false gives include true and exclude false, while
            // false/true gives include false and exclude true.
            _pickerIncludeMode = parent.IncludeVendorProductFilter
                || (!parent.IncludeVendorProductFilter && !parent.ExcludeVendorProductFilter);
            _pickerExcludeMode = parent.ExcludeVendorProductFilter;
            if (!_pickerIncludeMode && !_pickerExcludeMode)
                _pickerIncludeMode = true;

            _filteredView = WpfCollectionViewSource.GetDefaultView(parent.VendorProducts);
            _filteredView.Filter = Filter;
            // Largest DeviceCount first.
            _filteredView.SortDescriptions.Add(
                new SortDescription(nameof(VendorProductEntry.DeviceCount), ListSortDirection.Descending));
        }

        public ObservableCollection<VendorProductEntry> VendorProducts => _parent.VendorProducts;

        public string VendorCatalogFetchedDisplay => _parent.VendorCatalogFetchedDisplay;

        public string VendorCatalogSummaryDisplay => _parent.VendorCatalogSummaryDisplay;

        public bool IsBusy => _parent.IsBusy;

        public string StatusMessage => _parent.StatusMessage;

        public ICommand FetchVendorCatalogCommand => _parent.FetchVendorCatalogCommand;

        /// <summary>When true, applying picks commit to <see cref="AdvancedHuntingViewModel.IncludeVendorProductFilter"/>.</summary>
        public bool PickerIncludeMode
        {
            get => _pickerIncludeMode;
            set
            {
                if (_pickerIncludeMode == value) return;
                _pickerIncludeMode = value;
                // Turning one mode on turns the other off, but turning it off leaves both false,
                // which Apply treats as clearing both parent flags.
                if (value) _pickerExcludeMode = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PickerExcludeMode));
            }
        }

        /// <summary>When true, applying commits to <see cref="AdvancedHuntingViewModel.ExcludeVendorProductFilter"/>.</summary>
        public bool PickerExcludeMode
        {
            get => _pickerExcludeMode;
            set
            {
                if (_pickerExcludeMode == value) return;
                _pickerExcludeMode = value;
                if (value) _pickerIncludeMode = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PickerIncludeMode));
            }
        }

        public string FilterText
        {
            get => _filterText;
            set
            {
                if (_filterText == value) return;
                _filterText = value;
                OnPropertyChanged();
                // Re-filters on every text change, so the list narrows as the user types.
                Refresh();
            }
        }

        public bool ShowSelectedOnly
        {
            get => _showSelectedOnly;
            set
            {
                if (_showSelectedOnly == value) return;
                _showSelectedOnly = value;
                OnPropertyChanged();
                Refresh();
            }
        }

        public ICollectionView FilteredView => _filteredView;

        /// <summary>
        /// Rejects non-entries, then unselected entries when ShowSelectedOnly is on. Blank or
        /// whitespace text keeps every remaining entry; otherwise the text must appear, ignoring
        /// case, in the publisher or product name, and a null name never matches.
        /// </summary>
        private bool Filter(object obj)
        {
            if (obj is not VendorProductEntry entry) return false;
            if (_showSelectedOnly && !entry.IsSelected) return false;
            if (string.IsNullOrWhiteSpace(_filterText)) return true;

            var term = _filterText;
            const StringComparison cmp = StringComparison.OrdinalIgnoreCase;
            return (entry.PublisherName?.Contains(term, cmp) == true) ||
                   (entry.ProductName?.Contains(term, cmp) == true);
        }

        private void Refresh()
        {
            _filteredView.Refresh();
            // Raised after each refresh so the summary binding re-reads the parent's value.
            OnPropertyChanged(nameof(VendorCatalogSummaryDisplay));
        }

        public void Apply()
        {
            // Include wins if both modes are on; only the chosen parent flag is set to true, and
            // the other is left as it was.
            if (_pickerIncludeMode)
            {
                _parent.IncludeVendorProductFilter = true;
            }
            else if (_pickerExcludeMode)
            {
                _parent.ExcludeVendorProductFilter = true;
            }
            else
            {
                _parent.IncludeVendorProductFilter = false;
                _parent.ExcludeVendorProductFilter = false;
            }

            // Called after the flags are set, so it sees the mode chosen here.
            _parent.ApplyVendorProductFilterToKql();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberNameAttribute] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
