using System.Collections.ObjectModel;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// A durable, sanitized audit record. Durability and storage are the audit adapter's concern and
/// are not sketched by this library; this type defines the shape and the redaction contract.
/// Sanitization is applied at record creation, so a sanitized <see cref="AuditEvent"/> is safe to
/// log and persist as-is.
/// </summary>
public sealed record AuditEvent
{
    /// <summary>
    /// This one read-only instance is shared by every event that has no properties, so no event
    /// gets a dictionary a caller could mutate.
    /// </summary>
    private static readonly ReadOnlyDictionary<string, string> EmptyProperties =
        new(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>Use the sanitizing <see cref="AuditEvent.Create"/> factory.</summary>
    private AuditEvent()
    {
    }

    public required AuditEventType EventType { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public required bool Allowed { get; init; }

    public Guid? TenantId { get; init; }
    public Guid? AgentId { get; init; }
    public Guid? CorrelationId { get; init; }
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public string? ErrorCode { get; init; }
    public string? Reason { get; init; }
    public string? ActorIdentity { get; init; }
    public string? Operation { get; init; }
    public IReadOnlyDictionary<string, string> Properties { get; init; } = EmptyProperties;

    public static AuditEvent Create(
        AuditEventType eventType,
        DateTimeOffset occurredAt,
        bool allowed,
        Guid? tenantId = null,
        Guid? agentId = null,
        Guid? requestId = null,
        string? deviceId = null,
        string? deviceName = null,
        string? errorCode = null,
        string? reason = null,
        string? actor = null,
        string? operation = null,
        IReadOnlyDictionary<string, string>? properties = null)
    {
        // Every string passes through Clean with a field-specific cap. Guids, the timestamp and
        // the flags are not strings and are stored unchanged.
        return new AuditEvent
        {
            EventType = eventType,
            TimestampUtc = occurredAt,
            Allowed = allowed,
            TenantId = tenantId,
            AgentId = agentId,
            CorrelationId = requestId,
            DeviceId = Clean(deviceId, 128),
            DeviceName = Clean(deviceName, 128),
            ErrorCode = Clean(errorCode, 32),
            Reason = Clean(reason, 512),
            ActorIdentity = Clean(actor, 128),
            Operation = Clean(operation, 64),
            Properties = CleanProperties(properties)
        };
    }

    /// <summary>
    /// Redacts secrets from, and bounds the length of, one audit value. The single choke point
    /// for everything that is about to reach durable storage or a log line.
    /// </summary>
    private static string? Clean(string? value, int maxLength)
    {
        // Null stays null, so a field the caller never supplied remains distinguishable from one
        // that sanitized down to empty.
        if (value is null)
        {
            return null;
        }

        return LogSanitizer.RedactAndSanitize(value, maxLength);
    }

    private static IReadOnlyDictionary<string, string> CleanProperties(
        IReadOnlyDictionary<string, string>? properties)
    {
        if (properties is null || properties.Count == 0)
        {
            return EmptyProperties;
        }

        // Keys are compared ordinally after cleaning. If two raw keys clean to the same text, the
        // one enumerated last overwrites the other.
        var cleaned = new Dictionary<string, string>(properties.Count, StringComparer.Ordinal);
        foreach (var (key, value) in properties)
        {
            var cleanKey = LogSanitizer.RedactAndSanitize(key, 64);
            // A key that sanitizes to nothing is dropped, so the stored dictionary never contains
            // an empty key.
            if (cleanKey.Length == 0)
            {
                continue;
            }

            cleaned[cleanKey] = LogSanitizer.RedactAndSanitize(value, 256);
        }

        // The cleaned map is wrapped read-only, so the init-only record cannot be altered later
        // through its Properties.
        return new ReadOnlyDictionary<string, string>(cleaned);
    }
}
