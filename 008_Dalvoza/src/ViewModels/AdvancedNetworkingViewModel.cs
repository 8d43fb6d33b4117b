using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dalvoza.ViewModels;

/// <summary>
/// Advanced networking: the options of one <c>netsh trace</c> capture, which MainWindow turns into
/// the command line (scenarios and providers by their selection, sizes, switches), and the running
/// log of what netsh said.
/// </summary>
public sealed class AdvancedNetworkingViewModel : INotifyPropertyChanged
{
    private string _traceFilePath = "";
    private bool _isTracing;
    private bool _captureYes = true;
    private bool _reportYes;
    private int _maxSizeMb = 512;
    private bool _overwrite = true;
    private bool _persistent;
    private string _statusLog = "";

    /// <summary>The scenarios <c>netsh trace show scenarios</c> lists for network troubleshooting.</summary>
    public ObservableCollection<Choice> ScenarioOptions { get; } = new(new[]
    {
        "InternetClient", "InternetServer", "NetConnection", "LAN", "WLAN", "WFP-IPsec",
        "FileSharing", "DirectAccess", "NDIS", "L2SEC", "AddressAcquisition",
    }.Select(n => new Choice { Name = n }));

    /// <summary>ETW providers that can be added to the trace, passed by name.</summary>
    public ObservableCollection<Provider> Providers { get; } = new()
    {
        new Provider { Name = "Microsoft-Windows-TCPIP", Guid = "{2F07E2EE-15DB-40F1-90EF-9D7BA282188A}" },
        new Provider { Name = "Microsoft-Windows-Winsock-AFD", Guid = "{E53C6823-7BB8-44BB-90DC-3F86090D48A6}" },
        new Provider { Name = "Microsoft-Windows-DNS-Client", Guid = "{1C95126E-7EEA-49A9-A3FE-A378B03DDB4D}" },
        new Provider { Name = "Microsoft-Windows-WinHttp", Guid = "{7D44233D-3055-4B9C-BA64-0D47CA40A232}" },
        new Provider { Name = "Microsoft-Windows-WinINet", Guid = "{43D1A55C-76D6-4F7E-995C-64C711E5CAFE}" },
        new Provider { Name = "Microsoft-Windows-WFP", Guid = "{0C478C5B-0351-41B1-8C58-4A6737DA32E3}" },
    };

    public string TraceFilePath { get => _traceFilePath; set => Set(ref _traceFilePath, value ?? ""); }
    public bool IsTracing { get => _isTracing; set => Set(ref _isTracing, value); }
    public bool CaptureYes { get => _captureYes; set => Set(ref _captureYes, value); }
    public bool ReportYes { get => _reportYes; set => Set(ref _reportYes, value); }
    /// <summary>0 or less leaves netsh's own maximum.</summary>
    public int MaxSizeMb { get => _maxSizeMb; set => Set(ref _maxSizeMb, value); }
    public bool Overwrite { get => _overwrite; set => Set(ref _overwrite, value); }
    public bool Persistent { get => _persistent; set => Set(ref _persistent, value); }
    public string StatusLog { get => _statusLog; set => Set(ref _statusLog, value ?? ""); }

    /// <summary>A scenario that can be ticked.</summary>
    public class Choice : INotifyPropertyChanged
    {
        private bool _isSelected;
        public string Name { get; init; } = "";
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        public override string ToString() => Name;
    }

    /// <summary>An ETW provider that can be ticked; netsh takes its name, else its GUID.</summary>
    public sealed class Provider : Choice
    {
        public string Guid { get; init; } = "";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
