namespace Dalvoza.Fleet.Contracts;

/// <summary>Plain-language sentences shared by every firewall surface.</summary>
public static class FirewallText
{
    /// <summary>The location disclaimer printed wherever an endpoint location appears.</summary>
    public const string LocationNote =
        "Approximate location based on IP registration and enrichment data. It does not identify who is behind a connection or where a person is.";

    /// <summary>Shown when Windows reported a decision but no exact rule is known.</summary>
    public const string NoExactRule =
        "Windows reported the traffic decision, but the available telemetry does not identify an exact firewall rule.";

    /// <summary>What is needed before allowed and blocked connections can be observed.</summary>
    public const string AuditGuidance =
        "Firewall activity needs the Windows audit policy " +
        "'Audit Filtering Platform Connection' (Success for allowed connections, Failure for blocked ones) " +
        "and 'Audit Filtering Platform Packet Drop' (Failure) turned on, by Group Policy or Intune. " +
        "Dalvoza never changes audit policy by itself. " +
        "Turn on Failure first: blocked connections are rare. " +
        "Success events can be very many; start with a few devices.";
}
