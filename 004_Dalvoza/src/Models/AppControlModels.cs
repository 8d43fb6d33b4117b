/*
 * Holds the device's application-control and code-integrity state as display strings and
 * service-name lists; only code in the same assembly can set the smart-app-control, mode and
 * service members.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalvoza.Models
{
    /// <summary>
    /// Application-control and code-integrity state of the device.
    /// </summary>
    public class AppControlStatus
    {
        /// <summary>
        /// No initialiser, so this and DeviceGuardMode stay null until set, unlike the two
        /// integrity fields that start as "Unknown".
        /// </summary>
        public string SmartAppControl { get; internal set; }
        public string DeviceGuardMode { get; internal set; }
        public string KernelModeCodeIntegrity { get; set; } = "Unknown";
        public string UserModeCodeIntegrity { get; set; } = "Unknown";
        /// <summary>
        /// Both lists start empty, not null, so they can be enumerated before any state is read.
        /// </summary>
        public IReadOnlyList<string> SecurityServicesRunning { get; internal set; } = Array.Empty<string>();
        public IReadOnlyList<string> SecurityServicesConfiguredNotRunning { get; internal set; } = Array.Empty<string>();
    }

}
