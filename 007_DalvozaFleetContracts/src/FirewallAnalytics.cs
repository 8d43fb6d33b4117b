using System;
using System.Collections.Generic;

namespace Dalvoza.Fleet.Contracts
{
    /// <summary>
    /// Live search hit over the catalog: a named facet the answer can link a follow-up query to.
    /// </summary>
    public sealed record FirewallSearchHit
    {
        public string Kind { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        /// <summary>
        /// Left null when a hit carries no extra detail, unlike the other strings, which default to
        /// empty.
        /// </summary>
        public string Detail { get; init; }
        public string Href { get; init; } = string.Empty;
    }

    /// <summary>
    /// A saved query: Path is inventory navigation, so opening the view runs it.
    /// </summary>
    public sealed record FirewallSavedView
    {
        public Guid ViewId { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public bool Shared { get; init; }
        /// <summary>
        /// Null when no owner is recorded; Mine is a separate flag, so both are set independently.
        /// </summary>
        public string Owner { get; init; }
        public bool Mine { get; init; }
        public DateTimeOffset CreatedUtc { get; init; }
    }

    /// <summary>
    /// Carries no id, owner or timestamp; those appear only on the FirewallSavedView record.
    /// </summary>
    public sealed record FirewallSavedViewRequest
    {
        public string Name { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public bool Shared { get; init; }
    }

    /// <summary>
    /// One endpoint a device reported as listening.
    /// </summary>
    public sealed record FirewallListeningEndpoint
    {
        /// <summary>Per-device cap.</summary>
        public const int Max = 300;
        /// <summary>
        /// Defaults to "TCP", so a listener deserialized without a protocol counts as TCP in any
        /// protocol-and-port comparison.
        /// </summary>
        public string Protocol { get; init; } = "TCP";
        public int Port { get; init; }
        /// <summary>
        /// Defaults to "Any"; a scope missing from the report reads as unrestricted, not as absent.
        /// </summary>
        public string Scope { get; init; } = "Any";
    }

    /// <summary>
    /// One exposed endpoint, and how many distinct devices have it.
    /// </summary>
    public sealed record FirewallExposureRow
    {
        public string Protocol { get; init; } = "TCP";
        public int Port { get; init; }
        public string Service { get; init; }

        /// <summary>
        /// Distinct devices whose own listener table shows this endpoint listening.
        /// </summary>
        public int ListeningDevices { get; init; }

        /// <summary>
        /// Devices the firewall will pass the endpoint's protocol and port through.
        /// </summary>
        public int FirewallAllowedDevices { get; init; }

        /// <summary>
        /// Devices whose allow rules grant an external remote scope.
        /// </summary>
        public int ExternalScopeDevices { get; init; }

        public int ObservedInboundDevices { get; init; }

        public int ObservedExternalDevices { get; init; }

        public int ExposedDevices { get; init; }

        /// <summary>
        /// Defaults to an empty array, so a row built without devices still gives a non-null list.
        /// </summary>
        public IReadOnlyList<string> Devices { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Defaults to "Low" when no risk is assigned.
        /// </summary>
        public string Risk { get; init; } = "Low";
    }

    /// <summary>
    /// A named, countable conclusion drawn from the device records.
    /// </summary>
    public sealed record FirewallExposureFinding
    {
        /// <summary>
        /// Defaults to "Medium" when no severity is given.
        /// </summary>
        public string Severity { get; init; } = "Medium";
        public string Title { get; init; } = string.Empty;
        public string Why { get; init; } = string.Empty;
        /// <summary>
        /// A device count, unlike FirewallExposureRow.Devices, which holds a list of names.
        /// </summary>
        public int Devices { get; init; }
        public string Recommendation { get; init; } = string.Empty;
    }
}
