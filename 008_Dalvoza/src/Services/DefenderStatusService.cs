using System;
using System.Management;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Reads Microsoft Defender Antivirus state of a local or remote machine from
/// root\Microsoft\Windows\Defender (MSFT_MpComputerStatus, MSFT_MpPreference). Read-only; a
/// failed read leaves the affected fields null.
/// </summary>
public sealed class DefenderStatusService
{
    /// <summary>QuickScanAge/FullScanAge report this when no scan has ever run.</summary>
    private const long NeverScanned = uint.MaxValue;

    public DefenderStatus GetStatus(string? targetMachine, TimeSpan timeout)
    {
        var status = new DefenderStatus();
        try
        {
            // Stored credentials for a remote host are applied by WmiConnection.
            var scope = WmiConnection.Connect(targetMachine ?? "", @"root\Microsoft\Windows\Defender", timeout);
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_MpComputerStatus")))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    status.RealTimeProtection = OnOff(Bool(mo, "RealTimeProtectionEnabled"));
                    status.IoavProtection = OnOff(Bool(mo, "IoavProtectionEnabled"));
                    status.OnAccessProtection = OnOff(Bool(mo, "OnAccessProtectionEnabled"));
                    status.IsTamperProtected = Bool(mo, "IsTamperProtected");
                    status.AMRunningMode = Text(mo, "AMRunningMode");
                    status.AMProductVersion = Text(mo, "AMProductVersion");
                    status.AMEngineVersion = Text(mo, "AMEngineVersion");
                    status.AntivirusSignatureAge = Days(Number(mo, "AntivirusSignatureAge"));
                    status.AntispywareSignatureAge = Days(Number(mo, "AntispywareSignatureAge"));
                    status.QuickScanAgeDays = ScanAge(Number(mo, "QuickScanAge"));
                    status.FullScanAgeDays = ScanAge(Number(mo, "FullScanAge"));
                    status.SmartAppControl = Text(mo, "SmartAppControlState");
                    status.DeviceControlState = Text(mo, "DeviceControlState");
                    status.DeviceControlDefaultEnforcement = Text(mo, "DeviceControlDefaultEnforcement");
                    // Only the first instance is read.
                    break;
                }
            }
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_MpPreference")))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    status.CloudProtection = Number(mo, "MAPSReporting") switch
                    {
                        0 => "Disabled",
                        1 => "Enabled (Basic)",
                        2 => "Enabled (Advanced)",
                        null => null,
                        var v => v.Value.ToString()
                    };
                    status.SampleSubmission = Number(mo, "SubmitSamplesConsent") switch
                    {
                        0 => "Always prompt",
                        1 => "Send safe samples",
                        2 => "Never send",
                        3 => "Send all samples",
                        null => null,
                        var v => v.Value.ToString()
                    };
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or TimeoutException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
            // Defender's WMI provider unreachable: the fields stay null ("not read").
        }
        return status;
    }

    private static string? OnOff(bool? value) => value switch
    {
        true => "Enabled",
        false => "Disabled",
        _ => null
    };

    private static string? Days(long? value) => value is null ? null : $"{value} days";

    private static int? ScanAge(long? value) => value is null || value >= NeverScanned ? null : (int)value.Value;

    private static object? Raw(ManagementBaseObject mo, string name)
    {
        // A property missing from this machine's class version throws; it reads as not present.
        try { return mo[name]; } catch (ManagementException) { return null; }
    }

    private static string? Text(ManagementBaseObject mo, string name)
        => Raw(mo, name)?.ToString() is { Length: > 0 } s ? s : null;

    private static bool? Bool(ManagementBaseObject mo, string name)
        => Raw(mo, name) is bool b ? b : null;

    private static long? Number(ManagementBaseObject mo, string name)
    {
        try { return Raw(mo, name) is { } v ? Convert.ToInt64(v) : null; }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException) { return null; }
    }
}
