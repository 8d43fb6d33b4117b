using System;
using System.Collections.Generic;

namespace Dalvoza.Intelligence
{
    /// <summary>
    /// The precise body content for one deny: file conditions separated from the
    /// Signer rules, each carrying the identifiers it references.
    /// </summary>
    public sealed class DenyPolicyPlan
    {
        /// <summary>Elements to splice into <c>&lt;FileRules&gt;</c>.</summary>
        public IReadOnlyList<string> FileRuleElements { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Raw Signer blocks, to be spliced into
        /// <c>&lt;Signers&gt;</c>.
        /// </summary>
        public IReadOnlyList<string> SignerBlocks { get; init; } = Array.Empty<string>();

        /// <summary>
        /// File-rule IDs the SigningScenario's UserMode list must reference.
        /// Empty when the target is kernel-mode.
        /// </summary>
        public IReadOnlyList<string> UmciFileRuleIds { get; init; } = Array.Empty<string>();

        /// <summary>
        /// File-rule IDs the SigningScenario's KernelMode list must reference.
        /// Empty when the target is not kernel-mode.
        /// </summary>
        public IReadOnlyList<string> KmciFileRuleIds { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Signer IDs the UserMode <c>ProductSigners/DeniedSigners</c> list must
        /// reference. Empty when the target is kernel-mode.
        /// </summary>
        public IReadOnlyList<string> UmciDeniedSignerIds { get; init; } = Array.Empty<string>();

        /// <summary>The KernelMode <c>ProductSigners/DeniedSigners</c> counterpart of <see cref="UmciDeniedSignerIds"/>.</summary>
        public IReadOnlyList<string> KmciDeniedSignerIds { get; init; } = Array.Empty<string>();

        /// <summary>Friendly name for this deny.</summary>
        public string FriendlyName { get; init; } = "";

        /// <summary>
        /// Free-text description of what the deny does and what else it would catch, including any
        /// warnings.
        /// </summary>
        public string Provenance { get; init; } = "";

        /// <summary>True when there is nothing to write.</summary>
        public bool IsEmpty => FileRuleElements.Count == 0 && SignerBlocks.Count == 0;
    }
}
