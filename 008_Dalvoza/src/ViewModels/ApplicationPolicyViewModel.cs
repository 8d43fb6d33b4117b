using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Intelligence;
using Dalvoza.Models;

namespace Dalvoza.ViewModels;

/// <summary>
/// What the allow and block application pages share: the hunted events grouped into applications
/// (<see cref="AppControlEventAnalyzer"/>), the chosen one with the rule recommended for it, the
/// policy generated from that rule and the page's status.
/// </summary>
public abstract class ApplicationPolicyViewModel<TRecommendation> : INotifyPropertyChanged
    where TRecommendation : class
{
    private ApplicationImpactGroup? _selectedApplication;
    private TRecommendation? _recommendation;
    private string _generatedPolicyXml = "";
    private string _status;

    protected ApplicationPolicyViewModel(string status) => _status = status;

    /// <summary>Every application the loaded events hold.</summary>
    protected IReadOnlyList<ApplicationImpactGroup> Groups { get; private set; } = Array.Empty<ApplicationImpactGroup>();

    public ObservableCollection<ApplicationImpactGroup> Applications { get; } = new();

    /// <summary>The chosen application; choosing one recomputes the recommendation.</summary>
    public ApplicationImpactGroup? SelectedApplication
    {
        get => _selectedApplication;
        set
        {
            if (ReferenceEquals(_selectedApplication, value)) return;
            _selectedApplication = value;
            OnPropertyChanged();
            Recommendation = value is null ? null : Recommend(value);
            GeneratedPolicyXml = "";
        }
    }

    public TRecommendation? Recommendation
    {
        get => _recommendation;
        private set { _recommendation = value; OnPropertyChanged(); }
    }

    public string GeneratedPolicyXml
    {
        get => _generatedPolicyXml;
        protected set { _generatedPolicyXml = value; OnPropertyChanged(); }
    }

    public string Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(); }
    }

    /// <summary>The rule recommended for one application.</summary>
    protected abstract TRecommendation Recommend(ApplicationImpactGroup application);

    /// <summary>Lists the applications and chooses the first.</summary>
    protected void Show(IReadOnlyList<ApplicationImpactGroup> groups)
    {
        Groups = groups;
        Applications.Clear();
        foreach (var g in groups) Applications.Add(g);
        _selectedApplication = null;
        SelectedApplication = groups.FirstOrDefault();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
