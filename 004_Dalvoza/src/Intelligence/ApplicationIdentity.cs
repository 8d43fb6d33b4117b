using System.Globalization;
using Dalvoza.Models;

namespace Dalvoza.Intelligence;

/// <summary>
/// A normalized identity for a process, derived from App Control event fields.
///
/// <para>
/// Defender for Endpoint does not expose a single "application" key, so an application is
/// identified by the signing identity and version metadata of the underlying file.
/// </para>
/// </summary>
public readonly record struct ApplicationIdentity
{
    public string Publisher { get; init; }

    public string Product { get; init; }

    public string FileName { get; init; }

    /// <summary>
    /// Unsigned files carry no publisher, which is the signal App Control deny rules and file-path
    /// rules exist to address, so it is worth keeping distinct rather than letting it blend into a
    /// catch-all group.
    /// </summary>
    public bool IsUnsigned => string.IsNullOrWhiteSpace(Publisher);

    /// <summary>
    /// Prefers OriginalFileName over FileName so a renamed copy still groups with the same
    /// application.
    /// </summary>
    public static ApplicationIdentity FromEvent(AdvancedHuntingEvent ev)
    {
        ArgumentNullException.ThrowIfNull(ev);

        return new ApplicationIdentity
        {
            Publisher = Normalize(ev.PublisherName),
            Product = Normalize(ev.ProductName),
            FileName = Normalize(ev.OriginalFileName ?? ev.FileName)
        };
    }

    /// <summary>
    /// Blank values become an empty string and others are trimmed and lower-cased with the
    /// invariant culture, so casing and whitespace differences never split one application into two
    /// identities, and results do not vary with the machine's locale.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLower(CultureInfo.InvariantCulture);
}

/// <summary>
/// One application as the technician thinks of it: a single row in the inspector, backed by
/// however many distinct file hashes and event records the telemetry actually contained.
/// </summary>
public sealed class ApplicationImpactGroup
{
    public ApplicationIdentity Identity { get; init; }

    public string PublisherDisplay { get; init; } = "";
    public string ProductDisplay { get; init; } = "";

    /// <summary>The most recent event for this application, used to seed a policy condition.</summary>
    public AdvancedHuntingEvent Representative { get; init; } = new();

    /// <summary>Distinct user-facing events. Revision audits for the same observation are folded together.</summary>
    public int EventCount { get; init; }

    /// <summary>Raw rows returned by Defender, for diagnostics rather than decision-making.</summary>
    public int RawEventCount { get; init; }

    public int DeviceCount { get; init; }

    /// <summary>Distinct SHA-256 hashes seen. More than one means churn, which raises hash-rule cost.</summary>
    public int DistinctFileCount { get; init; }

    public int BlockCount { get; init; }
    public int AuditCount { get; init; }
    public DateTime? FirstSeenUtc { get; init; }
    public DateTime? LastSeenUtc { get; init; }

    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PolicyNames { get; init; } = Array.Empty<string>();

    public bool IsSigned { get; init; }
    public bool IsMicrosoftSigned { get; init; }
    public bool IsKernelMode { get; init; }

    /// <summary>Share of all events in the dataset, so widespread noise is easy to spot.</summary>
    public double ShareOfAllEvents { get; init; }

    public string DisplayName
    {
        get
        {
            // Falls back from product to observed file name to a fixed placeholder, so the name is
            // never blank.
            var name = !string.IsNullOrWhiteSpace(ProductDisplay) ? ProductDisplay : Representative.FileName;
            if (string.IsNullOrWhiteSpace(name))
                name = "(unknown file)";

            // An empty publisher display is read as unsigned here, independent of the IsSigned
            // flag.
            return string.IsNullOrWhiteSpace(PublisherDisplay)
                ? name + " (unsigned)"
                : name + " - " + PublisherDisplay;
        }
    }

    /// <summary>
    /// The name shown in the chooser, kept distinct from <see cref="DisplayName"/> because the
    /// chooser needs the binary's own filename where the rule summary needs the product.
    /// </summary>
    public string ListDisplayName
    {
        get
        {
            // OriginalFileName is the file's own metadata and survives renames, so it is the more
            // honest identity where present. FileName is what Defender happened to observe.
            var fileName = !string.IsNullOrWhiteSpace(Representative.OriginalFileName)
                ? Representative.OriginalFileName
                : Representative.FileName;

            if (string.IsNullOrWhiteSpace(fileName))
                return DisplayName;

            // A file that already reads like its product name gains nothing from repeating it.
            return DisplayName.StartsWith(fileName, StringComparison.OrdinalIgnoreCase)
                ? DisplayName
                : DisplayName + " · " + fileName;
        }
    }

    /// <summary>True when at least one event was a block, which is what distinguishes a block from a warning.</summary>
    public bool IsEnforcing => BlockCount > 0;
}
