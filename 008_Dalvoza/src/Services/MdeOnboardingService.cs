/*
 * Collects Defender for Endpoint onboarding markers for the local machine or a named remote host
 * into an MdeOnboardingInfo. Get first reads the ATP status key and the Sense service key from
 * HKLM, opened remotely when a machine name is given, then asks the service control manager for
 * the Sense service's live status. The registry and service reads fail independently: a registry
 * failure leaves those fields unset while the service state is still filled in, and a service
 * failure yields a null state. TryGetInt turns the raw registry values into nullable integers.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Dalvoza.Services;

/// <summary>
/// Onboarding / enrollment state for the "Defender" mitigation tab. Reads the MDE
/// sensor onboarding registry keys and Sense service state (remote-aware via
/// <see cref="System.ServiceProcess.ServiceController"/>).
/// </summary>
public class MdeOnboardingService
{
    private const string AtpStatusKey = @"SOFTWARE\Microsoft\Windows Advanced Threat Protection\Status";
    private const string SenseServiceKey = @"SYSTEM\CurrentControlSet\Services\Sense";
    private const string SenseServiceName = "Sense";

    /// <summary>Reads onboarding markers and Sense service control manager state.</summary>
    public Dalvoza.Models.MdeOnboardingInfo Get(string? targetMachine = null)
    {
        var info = new Dalvoza.Models.MdeOnboardingInfo();
        // A null, empty or whitespace-only name means the local machine; any other string is
        // treated as a remote host name.
        bool remote = !string.IsNullOrWhiteSpace(targetMachine);

        try
        {
            using var hklm = remote
                ? RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, targetMachine!)
                : Registry.LocalMachine;

            using (var atp = hklm.OpenSubKey(AtpStatusKey))
            {
                if (atp != null)
                {
                    // OnboardingState stays null when the value is missing or not an integer; see
                    // TryGetInt.
                    info.OnboardingState = TryGetInt(atp.GetValue("OnboardingState"));
                    var org = atp.GetValue("OrgId") as string;
                    // A blank OrgId is stored as null, so callers need not tell an empty value
                    // from a missing one.
                    info.OrgId = string.IsNullOrWhiteSpace(org) ? null : org.Trim();
                }
            }

            using (var sense = hklm.OpenSubKey(SenseServiceKey))
            {
                if (sense != null)
                    info.SenseStartType = TryGetInt(sense.GetValue("Start"));
            }
        }
        catch
        {
            // Remote registry may be disabled or access denied — service query still runs.
        }

        info.SenseServiceState = TryGetServiceState(targetMachine);
        return info;
    }

    private static string? TryGetServiceState(string? targetMachine)
    {
        try
        {
            using var svc = string.IsNullOrWhiteSpace(targetMachine)
                ? new ServiceController(SenseServiceName)
                : new ServiceController(SenseServiceName, targetMachine);
            // Status is returned as the enum name, such as "Running" or "Stopped"; any exception
            // while reaching the service ends in the catch and gives null.
            return svc.Status.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static int? TryGetInt(object? value)
    {
        switch (value)
        {
            case int i: return i;
            case uint u: return (int)u;
            // A string is accepted only when its whole text parses as an int, so "1" gives 1; any
            // other type, such as long or byte[], falls through to null.
            case string s when int.TryParse(s, out var parsed): return parsed;
        }

        return null;
    }
}
