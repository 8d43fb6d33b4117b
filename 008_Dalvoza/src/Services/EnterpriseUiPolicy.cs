using System;
using System.Windows;

namespace Dalvoza.Services;

/// <summary>
/// Centralised read of enterprise UI flags (DisableExportButtons, DisableRemoteTarget).
/// Lazily resolves the policy on first access.
///
/// In consumer/dev mode (no policy) every flag is false, so all UI behaves as
/// before.
/// </summary>
public static class EnterpriseUiPolicy
{
    public const string ExportBlockedMessage =
        "Exporting is disabled on this device by enterprise policy (DisableExportButtons).\n\n" +
        "Contact your administrator if you need to export data.";

    public const string RemoteTargetBlockedMessage =
        "Targeting remote machines is disabled on this device by enterprise policy " +
        "(DisableRemoteTarget).\n\n" +
        "The toolkit will continue to report on the local machine.";

    /// <summary>
    /// Policy is read once per process on first use, so later changes to the hive do not apply
    /// until restart.
    /// </summary>
    private static readonly Lazy<EnterpriseConfig> ConfigLazy = new(EnterpriseConfig.Load);

    public static bool ExportDisabled      => ConfigLazy.Value.DisableExportButtons;
    public static bool RemoteTargetDisabled => ConfigLazy.Value.DisableRemoteTarget;
    public static bool PsExecDownloadDisabled => ConfigLazy.Value.DisablePsExecDownload;

    /// <summary>True when export is allowed (= not ExportDisabled).</summary>
    public static bool ExportAllowed => !ExportDisabled;

    /// <summary>True when remote-target input is allowed (= not RemoteTargetDisabled).</summary>
    public static bool RemoteTargetAllowed => !RemoteTargetDisabled;

    /// <summary>
    /// Guard for handlers that perform an export or save action. Returns false
    /// (and shows an informational MessageBox) when policy forbids the operation.
    /// Callers should early-return on false.
    /// </summary>
    public static bool EnsureExportAllowed(DependencyObject? owner = null)
    {
        // Export is allowed unless the policy flag is set; the notice is only shown when the guard
        // refuses.
        if (!ExportDisabled) return true;

        ShowBlocked(owner, ExportBlockedMessage, "Export disabled");
        return false;
    }

    /// <summary>
    /// Guard for handlers that attempt to target a remote machine.
    /// </summary>
    public static bool EnsureRemoteTargetAllowed(string? target, DependencyObject? owner = null)
    {
        if (!RemoteTargetDisabled) return true;
        // Under DisableRemoteTarget a null, empty or whitespace target still passes because it
        // means the local machine.
        if (string.IsNullOrWhiteSpace(target)) return true; // empty target === local, always allowed

        ShowBlocked(owner, RemoteTargetBlockedMessage, "Remote targeting disabled");
        return false;
    }

    /// <summary>
    /// Passing a Window as owner makes the notice modal to that window. Any other DependencyObject
    /// gets an ownerless box.
    /// </summary>
    private static void ShowBlocked(DependencyObject? owner, string message, string caption)
    {
        // Swallowing here means a failed notice still lets the guard return false, so the
        // operation is skipped anyway.
        try
        {
            if (owner is Window w)
                MessageBox.Show(w, message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            // Never let a guard call fail the caller. If the MessageBox can't
            // surface, just let the caller skip the operation.
        }
    }
}
