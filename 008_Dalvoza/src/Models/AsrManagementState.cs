namespace Dalvoza.Models
{
    /// <summary>
    /// Whether MDM / Group Policy already owns an ASR exclusion, in which case it must be neither
    /// applied nor removed locally.
    /// </summary>
    public sealed class AsrManagementState
    {
        /// <summary>
        /// ManagingKey is filled only when a key was found, so it can be null even when this is
        /// true.
        /// </summary>
        public bool IsPolicyManaged { get; init; }

        /// <summary>The managing policy key, when one was found.</summary>
        public string? ManagingKey { get; init; }

        public string Detail { get; init; } = "";
    }
}
