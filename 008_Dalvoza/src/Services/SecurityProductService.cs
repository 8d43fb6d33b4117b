using System;
using System.Collections.Generic;
using System.Management;
using Dalvoza.Models;

namespace Dalvoza.Services;

/// <summary>
/// Reads the antivirus products registered with Windows Security Center
/// (root\SecurityCenter2 AntiVirusProduct) and combines them with Defender's running mode.
/// </summary>
public static class SecurityProductService
{
    /// <summary>Microsoft Defender's fixed Security Center instance id.</summary>
    private const string DefenderInstanceGuid = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}";

    public static AvCoexistenceStatus GetCoexistence(string? targetMachine, string? defenderRunningMode, TimeSpan timeout)
    {
        try
        {
            var scope = WmiConnection.Connect(targetMachine ?? "", @"root\SecurityCenter2", timeout);
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM AntiVirusProduct"));
            var products = new List<SecurityProduct>();
            foreach (ManagementObject mo in searcher.Get())
                products.Add(FromProductState(
                    mo["displayName"]?.ToString() ?? "",
                    Convert.ToUInt32(mo["productState"] ?? 0u),
                    mo["instanceGuid"]?.ToString(),
                    mo["pathToSignedProductExe"]?.ToString(),
                    mo["pathToSignedReportingExe"]?.ToString()));

            return new AvCoexistenceStatus
            {
                QuerySucceeded = true,
                DefenderRunningMode = defenderRunningMode,
                Products = products
            };
        }
        catch (Exception ex) when (ex is ManagementException or TimeoutException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
            // Security Center exists on client SKUs only; a failed query is "unknown", never "no AV".
            return new AvCoexistenceStatus
            {
                QuerySucceeded = false,
                Error = ex.Message,
                DefenderRunningMode = defenderRunningMode
            };
        }
    }

    /// <summary>
    /// Decodes ProductState 0xTTRRSS: RR is the real-time state (0x10 on, 0x00 off, 0x01 snoozed,
    /// 0x11 expired) and SS the signature state (0x00 up to date, 0x10 out of date).
    /// </summary>
    internal static SecurityProduct FromProductState(string displayName, uint productState,
        string? instanceGuid = null, string? productExe = null, string? reportingExe = null)
    {
        var rtp = (productState >> 8) & 0xFF;
        var sig = productState & 0xFF;
        bool? rtpOn = rtp switch { 0x10 => true, 0x00 or 0x01 => false, _ => null };
        bool? sigOk = sig switch { 0x00 => true, 0x10 => false, _ => null };
        var health = rtp switch
        {
            0x11 => SecurityProductHealth.Expired,
            0x00 or 0x01 => SecurityProductHealth.Disabled,
            0x10 when sigOk == false => SecurityProductHealth.SignaturesOutOfDate,
            0x10 when sigOk == true => SecurityProductHealth.Healthy,
            _ => SecurityProductHealth.Unknown
        };
        return new SecurityProduct
        {
            DisplayName = displayName,
            ProductState = productState,
            InstanceGuid = instanceGuid,
            PathToSignedProductExe = productExe,
            PathToSignedReportingExe = reportingExe,
            IsDefender = string.Equals(instanceGuid, DefenderInstanceGuid, StringComparison.OrdinalIgnoreCase)
                         || displayName.Contains("Defender", StringComparison.OrdinalIgnoreCase),
            RealTimeProtectionEnabled = rtpOn,
            SignaturesUpToDate = sigOk,
            Health = health
        };
    }
}
