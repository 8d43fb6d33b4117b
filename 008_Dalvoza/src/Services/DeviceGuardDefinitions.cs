namespace Dalvoza.Services;

/// <summary>Readable names for the numeric values Win32_DeviceGuard reports.</summary>
public static class DeviceGuardDefinitions
{
    /// <summary>CodeIntegrityPolicyEnforcementStatus / UsermodeCodeIntegrityPolicyEnforcementStatus.</summary>
    public static string MapCodeIntegrityPolicy(uint value) => value switch
    {
        0 => "Off",
        1 => "Audit",
        2 => "Enforced",
        _ => $"Unknown ({value})"
    };

    /// <summary>VirtualizationBasedSecurityStatus.</summary>
    public static string MapVbsStatus(uint value) => value switch
    {
        0 => "Not enabled",
        1 => "Enabled but not running",
        2 => "Running",
        _ => $"Unknown ({value})"
    };

    /// <summary>One entry of SecurityServicesConfigured / SecurityServicesRunning.</summary>
    public static string SecurityServiceName(uint value) => value switch
    {
        0 => "None",
        1 => "Credential Guard",
        2 => "Memory integrity (HVCI)",
        3 => "System Guard Secure Launch",
        4 => "SMM Firmware Measurement",
        5 => "Kernel-mode Hardware-enforced Stack Protection",
        6 => "Hypervisor-Enforced Paging Translation",
        _ => $"Security service {value}"
    };
}
