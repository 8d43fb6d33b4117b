/*
 * Holds one signer's rolled-up counts, flags and chosen recommendation as a grid row, with one
 * event standing in for the whole group. All data is init-only. Only IsSelected changes
 * afterwards, and it raises PropertyChanged only when the value actually differs.
 */
using System.ComponentModel;

namespace Dalvoza.Models;

/// <summary>
/// A group of AppControl audit events that share the same signer (publisher cert).
/// </summary>
public sealed class AdvancedHuntingPublisherGroup : INotifyPropertyChanged
{
    public string PublisherName { get; init; } = "";
    public string IssuerName { get; init; } = "";
    public string IssuerTBSHash { get; init; } = "";
    public string PublisherKey { get; init; } = "";
    public int EventCount { get; init; }
    public int UniqueFileCount { get; init; }
    public int UniqueDeviceCount { get; init; }
    public int WouldStillBlockCount { get; init; }
    public int AllowedCount { get; init; }
    public bool IsMicrosoftSigned { get; init; }
    public bool IsSigned { get; init; }
    public AppControlRuleType RecommendedRuleType { get; init; }
    /// <summary>
    /// Representative and Recommendation default to null!, so the initializer has to supply them;
    /// left unset, they read as null despite their non-nullable types.
    /// </summary>
    public AdvancedHuntingEvent Representative { get; init; } = null!;

    public AppControlRuleRecommendation Recommendation { get; init; } = null!;

    private bool _isSelected;
    /// <summary>
    /// The backing field defaults to false, so groups start unselected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    /// <summary>
    /// The fallback depends only on a blank PublisherName, not on the separate IsSigned flag.
    /// </summary>
    public string PublisherDisplay => string.IsNullOrWhiteSpace(PublisherName)
        ? "(unsigned)"
        : PublisherName;

    public string RecommendedRuleTypeDisplay => RecommendedRuleType.ToString();

    public event PropertyChangedEventHandler? PropertyChanged;
}
