using System.Security;
using Dalvoza.Services;

namespace Dalvoza;

/// <summary>
/// The machine the pages read: local by default, or a remote host with optional credentials and
/// PsExec. Blank, "localhost", "." and this machine's own name all mean the local machine, as in
/// RemoteTargetContext.
/// </summary>
public partial class MainViewModel
{
    private const string LocalTargetName = "localhost";
    private const string DefaultPsExecPath = "PsExec.exe";

    private string _targetMachine = LocalTargetName;
    private string _remoteDomain = "";
    private string _remoteUser = "";
    private bool _usePsExec;
    private string _psExecPath = DefaultPsExecPath;
    private SecureString? _remotePassword;

    public string TargetMachine
    {
        get => _targetMachine;
        set
        {
            if (!SetField(ref _targetMachine, value ?? "")) return;
            OnPropertyChanged(nameof(IsRemote));
            OnPropertyChanged(nameof(EffectiveTargetMachine));
            OnPropertyChanged(nameof(TargetMachineStatus));
        }
    }

    /// <summary>The host name with any leading backslashes removed.</summary>
    private string NormalizedTarget => (TargetMachine ?? "").Trim().TrimStart('\\');

    public bool IsRemote => !WmiConnection.IsLocal(NormalizedTarget);

    /// <summary>The remote host, or this machine's name when the target is local.</summary>
    public string EffectiveTargetMachine => IsRemote ? NormalizedTarget : Environment.MachineName;

    public string TargetMachineStatus => IsRemote
        ? $"Remote: {NormalizedTarget}" + (string.IsNullOrWhiteSpace(RemoteUser) ? " (signed-in account)" : $" as {RemoteAccountDisplay}") + (UsePsExec ? " via PsExec" : "")
        : "Local machine";

    public string RemoteDomain
    {
        get => _remoteDomain;
        set { if (SetField(ref _remoteDomain, value ?? "")) OnPropertyChanged(nameof(TargetMachineStatus)); }
    }

    public string RemoteUser
    {
        get => _remoteUser;
        set { if (SetField(ref _remoteUser, value ?? "")) OnPropertyChanged(nameof(TargetMachineStatus)); }
    }

    private string RemoteAccountDisplay => string.IsNullOrWhiteSpace(RemoteDomain) ? RemoteUser : RemoteDomain + "\\" + RemoteUser;

    public bool UsePsExec
    {
        get => _usePsExec;
        set { if (SetField(ref _usePsExec, value)) OnPropertyChanged(nameof(TargetMachineStatus)); }
    }

    public string PsExecPath
    {
        get => _psExecPath;
        set => SetField(ref _psExecPath, string.IsNullOrWhiteSpace(value) ? DefaultPsExecPath : value);
    }

    /// <summary>
    /// Takes over <paramref name="password"/> (null clears it); the previous one is disposed so no
    /// copy of it stays in memory.
    /// </summary>
    public void SetRemotePassword(SecureString? password)
    {
        var previous = _remotePassword;
        _remotePassword = password;
        if (!ReferenceEquals(previous, password)) previous?.Dispose();
    }

    /// <summary>A copy the caller owns and disposes, or null when no password is set.</summary>
    public SecureString? GetRemotePasswordCopy() => _remotePassword?.Copy();

    /// <summary>
    /// Leaving the target box: a blank target goes back to the local machine, and the remote
    /// context follows the new target.
    /// </summary>
    public void ApplyTargetMachineDefault()
    {
        if (string.IsNullOrWhiteSpace(TargetMachine))
        {
            TargetMachine = LocalTargetName;
        }
        RemoteTargetContext.Set(IsRemote ? NormalizedTarget : null);
    }
}
