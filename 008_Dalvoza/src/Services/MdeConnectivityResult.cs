using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dalvoza.Services;

/// <summary>One row of the Quick Actions connectivity grid: a Defender for Endpoint cloud endpoint and its last probe.</summary>
public sealed class MdeConnectivityResult : INotifyPropertyChanged
{
    public string Endpoint { get; init; } = "";
    public int Port { get; init; } = 443;
    public string Purpose { get; init; } = "";

    private string _status = "Pending";
    /// <summary>"Pending", "OK" or "Failed".</summary>
    public string Status
    {
        get => _status;
        set { if (_status != value) { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsOk)); OnPropertyChanged(nameof(IsFail)); } }
    }

    private string _detail = "";
    public string Detail
    {
        get => _detail;
        set { if (_detail != value) { _detail = value; OnPropertyChanged(); } }
    }

    private long _latencyMs;
    public long LatencyMs
    {
        get => _latencyMs;
        set { if (_latencyMs != value) { _latencyMs = value; OnPropertyChanged(); } }
    }

    public bool IsOk => Status == "OK";
    public bool IsFail => Status == "Failed";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
