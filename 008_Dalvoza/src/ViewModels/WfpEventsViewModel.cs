using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalvoza.Fleet.Contracts;
using Dalvoza.Services.Fleet;

namespace Dalvoza.ViewModels;

/// <summary>
/// Firewall ▸ WFP events: the last day of Windows Filtering Platform connection audit from the
/// Security log (<see cref="WfpAuditReader"/>, the reader the fleet agent uses), newest first.
/// When the audit subcategories are not both on, the page shows how to turn them on instead.
/// </summary>
public sealed class WfpEventsViewModel : INotifyPropertyChanged
{
    internal const int WindowHours = 24;
    internal const int MaxEvents = 5_000;

    private readonly Func<CancellationToken, WfpAuditReader.Result> _read;
    private bool _showGuidance;
    private bool _isLoading;
    private string _status = "";

    public WfpEventsViewModel() : this(ct => WfpAuditReader.Read(WindowHours, MaxEvents, ct)) { }

    internal WfpEventsViewModel(Func<CancellationToken, WfpAuditReader.Result> read) => _read = read;

    public ObservableCollection<WfpAuditReader.Entry> Events { get; } = new();

    /// <summary>True when connection allows or blocks are not audited, so events are missing.</summary>
    public bool ShowGuidance
    {
        get => _showGuidance;
        private set { _showGuidance = value; OnPropertyChanged(); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set { _isLoading = value; OnPropertyChanged(); }
    }

    public string Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(); }
    }

    public async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        Status = "Reading the Security log…";
        try
        {
            var result = await Task.Run(() => _read(CancellationToken.None));
            Events.Clear();
            foreach (var e in result.Entries) Events.Add(e);

            var audit = result.Status;
            ShowGuidance = audit.Readiness is FirewallReadiness.NotEnabled or FirewallReadiness.Partial;
            Status = audit.Readiness switch
            {
                FirewallReadiness.Unsupported or FirewallReadiness.Error =>
                    "The filtering platform audit cannot be read here. " + string.Join(" ", result.Notes),
                FirewallReadiness.NotEnabled => "Filtering platform auditing is off: no connection events are recorded. Run the commands below as an administrator.",
                _ => $"{result.Entries.Count:N0} event(s) in the last {WindowHours} hours"
                     + (result.Truncated ? " (newest shown; more were recorded)" : "")
                     + (audit.AllowsAudited ? "" : "; allowed connections are not audited")
                     + (audit.BlocksAudited ? "" : "; blocked connections are not audited") + ".",
            };
        }
        catch (Exception ex)
        {
            Status = "Could not read the filtering platform events: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
