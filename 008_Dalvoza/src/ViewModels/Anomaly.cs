namespace Dalvoza.ViewModels
{
    /// <summary>One anomaly the support-bundle view raises from an analysis result.</summary>
    public sealed class Anomaly
    {
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        /// <summary>"Critical", "Warning" or "Info".</summary>
        public string Severity { get; set; } = "";
    }
}
