using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Models;

namespace Dalvoza.Models
{
    /// <summary>
    /// One inventory row per publisher and product pair. Only IsSelected is mutable and raises
    /// notifications; the other values are fixed at init.
    /// </summary>
    public sealed class VendorProductEntry : INotifyPropertyChanged
    {

        public string PublisherName { get; init; } = "";
        public string ProductName { get; init; } = "";
        public long DeviceCount { get; init; }
        public long BinaryCount { get; init; }
        public DateTime? LastSeen { get; init; }

        // Composite display: "PublisherName - ProductName", with fallbacks
        // for the dimension that's empty so the user still sees what's there.
        [System.Text.Json.Serialization.JsonIgnore]
        public string Display
        {
            get
            {
                // Whitespace-only names count as empty, so a blank publisher never yields a
                // leading " - ".
                if (!string.IsNullOrWhiteSpace(PublisherName) && !string.IsNullOrWhiteSpace(ProductName))
                    return $"{PublisherName} - {ProductName}";
                if (!string.IsNullOrWhiteSpace(PublisherName))
                    return PublisherName;
                if (!string.IsNullOrWhiteSpace(ProductName))
                    return ProductName;
                // This is reached only when both names are blank.
                return "(unsigned · unknown)";
            }
        }

        // Just the publisher half - useful for grouping the list visually,
        // since many products share a signer. Falls back to a marker for
        // unsigned binaries so they don't appear as a blank group.
        [System.Text.Json.Serialization.JsonIgnore]
        public string PublisherDisplay
            => string.IsNullOrWhiteSpace(PublisherName) ? "(unsigned)" : PublisherName;

        // Just the product half. Falls back to a marker for entries
        // without product metadata.
        [System.Text.Json.Serialization.JsonIgnore]
        public string ProductDisplay
            => string.IsNullOrWhiteSpace(ProductName) ? "(no product metadata)" : ProductName;

        /// <summary>
        /// LastSeen is converted to local time, and the format uses the current culture's
        /// separators; with no value the cell shows an empty string.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string LastSeenDisplay
            => LastSeen?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";

        private bool _isSelected;
        /// <summary>
        /// Selection is UI state, so it is left out of the serialized row and comes back
        /// unselected.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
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
