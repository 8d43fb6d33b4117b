/*
 * Holds one UTC-timestamped record of battery and network state text, both defaulting to empty
 * strings.
 */
using System;

namespace Dalvoza.Models
{
    public class SystemStateSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public string BatteryState { get; set; } = "";
        public string NetworkState { get; set; } = "";
    }
}
