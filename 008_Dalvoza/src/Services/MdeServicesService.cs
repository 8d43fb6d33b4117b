/*
 * Describes Defender for Endpoint related services and holds each service's state for data
 * binding. MdeManagedServiceDescriptor is the fixed description of a service. MdeServiceInfo
 * carries the same identity fields as init-only properties, plus mutable state (status, startup
 * type, busy flag, last error and tamper block) that raises PropertyChanged. Each setter raises
 * the event only when the value actually changes. It also raises it for the computed properties
 * derived from that value, so bound views of IsRunning, IsInstalled, StatusDisplay,
 * CanStopOrRestart and BlockedReason stay current.
 */
using System;
using System.ServiceProcess;

namespace Dalvoza.Services;

/// <summary>Info about a Defender-for-Endpoint related service.</summary>
public sealed record MdeManagedServiceDescriptor(
    string Name,
    string DisplayName,
    string Description,
    bool IsCritical,
    bool ProtectedByTamperProtection = false);

public sealed class MdeServiceInfo : System.ComponentModel.INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public bool IsCritical { get; init; }
    public bool ProtectedByTamperProtection { get; init; }

    private bool _isActionBlockedByTamper = false;
    public bool IsActionBlockedByTamper
    {
        get => _isActionBlockedByTamper;
        // Setting the flag also notifies CanStopOrRestart and BlockedReason, because both are
        // computed from it and have no setters of their own.
        set { if (_isActionBlockedByTamper != value) { _isActionBlockedByTamper = value; OnPropertyChanged(nameof(IsActionBlockedByTamper)); OnPropertyChanged(nameof(CanStopOrRestart)); OnPropertyChanged(nameof(BlockedReason)); } }
    }

    public bool CanStopOrRestart => !_isActionBlockedByTamper;
    public string BlockedReason => _isActionBlockedByTamper
        ? "Blocked by Tamper Protection. Disable Tamper Protection in Windows Security / Intune to restart this service."
        : string.Empty;

    /// <summary>
    /// Status starts as "Unknown", which IsInstalled treats as not installed until a real status is
    /// assigned.
    /// </summary>
    private string _status = "Unknown";
    public string Status
    {
        get => _status;
        // The change check is ordinal and case-sensitive, so changing "running" to "Running" still
        // raises notifications, even though IsRunning ignores case.
        set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(IsInstalled)); OnPropertyChanged(nameof(StatusDisplay)); } }
    }

    private string _startupType = "Unknown";
    public string StartupType
    {
        get => _startupType;
        set { if (_startupType != value) { _startupType = value; OnPropertyChanged(nameof(StartupType)); } }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }
    }

    private string? _lastError;
    public string? LastError
    {
        get => _lastError;
        set { if (_lastError != value) { _lastError = value; OnPropertyChanged(nameof(LastError)); } }
    }

    public bool IsRunning => string.Equals(_status, "Running", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any status other than "Not Installed" or "Unknown", ignoring case, counts as installed, for
    /// example "Stopped".
    /// </summary>
    public bool IsInstalled => !string.Equals(_status, "Not Installed", StringComparison.OrdinalIgnoreCase)
                             && !string.Equals(_status, "Unknown", StringComparison.OrdinalIgnoreCase);

    public string StatusDisplay
    {
        get
        {
            // Only a running status is normalised, so "running" displays as "Running"; every other
            // status is shown exactly as stored.
            if (IsRunning) return "Running";
            if (IsInstalled) return Status;
            return Status;
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n only when the call passes no argument; every setter here passes the
    /// names explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
