namespace Dalvoza.Services
{
    /// <summary>
    /// One compliance control (a STIG rule or a baseline setting) with its required and current
    /// value and whether the device meets it.
    /// </summary>
    public sealed class ComplianceItem
    {
        public string StigId { get; set; } = "";
        public bool IsStig { get; set; }
        public string Name { get; set; } = "";
        public string RequiredDisplay { get; set; } = "";
        public string CurrentDisplay { get; set; } = "";
        public bool Compliant { get; set; }
        public string CompliantDisplay { get; set; } = "";
        public string Notes { get; set; } = "";
    }
}
