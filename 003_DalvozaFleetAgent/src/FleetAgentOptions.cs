using System.Security.Cryptography.X509Certificates;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Supervisor configuration bound to the <c>Fleet</c> configuration section.
/// </summary>
public sealed record FleetAgentOptions
{
    /// <summary>
    /// Configuration section policy name.
    /// </summary>
    public const string PolicyPrefix = "Fleet";

    /// <summary>
    /// Gets feature flags checked before any fleet component is started.
    /// </summary>
    public FleetFeatureFlags Features { get; init; } = new();

    /// <summary>
    /// Gets the absolute base URL of the fleet management API.
    /// </summary>
    public Uri? ManagementServiceUri { get; init; }

    /// <summary>
    /// Gets the accepted Microsoft Entra resource identifier or Application ID URI. The identity document's own Audience
    /// must match exactly, in addition to the signed claims.
    /// </summary>
    public string? ManagementAudience { get; init; }

    /// <summary>
    /// Gets the Microsoft Entra tenant expected in token and client-certificate identity claims. When null, the value is
    /// discovered from the Entra authority document and pinned in the identity file on first start.
    /// </summary>
    public Guid? ExpectedTenantId { get; init; }

    /// <summary>
    /// Gets how often the agent refreshes its projected state. Minimum 30 seconds, default 5 minutes.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; init; } = 300;

    /// <summary>
    /// Gets the largest backoff interval allowed while polling for commands.
    /// </summary>
    public int RequestPollIntervalSeconds { get; init; } = 60;

    /// <summary>
    /// Gets the largest number of commands deliberately handled from one poll. The tunnel itself remains a persistent
    /// websocket; this limits local command concurrency and recovery work.
    /// </summary>
    public int MaxMessagesPerPoll { get; init; } = 2;

    /// <summary>
    /// Gets the largest serialized result accepted by the service.
    /// </summary>
    public int MaxResultCharacters { get; init; } = 65_536;

    /// <summary>
    /// Gets the maximum duration for one control request or command operation.
    /// </summary>
    public int RequestTimeoutSeconds { get; init; } = 30;

    /// <summary>
    /// Gets the largest accepted encoded change patch.
    /// </summary>
    public int MaxPayloadBytes { get; init; } = 262_144;

    /// <summary>
    /// Gets the token provider used to authenticate against the management API.
    /// </summary>
    public FleetAuthenticationMode AuthenticationMode { get; init; }

    /// <summary>
    /// Gets the certificate thumbprint used when <see cref="AuthenticationMode"/> is
    /// <see cref="FleetAuthenticationMode.ClientCertificate"/> or <see cref="FleetAuthenticationMode.DeviceCertificate"/>.
    /// When a subject is supplied instead, the newest currently-valid match supports automatic certificate rotation.
    /// </summary>
    public string? ClientCertificateThumbprint { get; init; }

    /// <summary>
    /// Gets the certificate subject distinguished name used to select the newest currently-valid certificate in
    /// <see cref="FleetAuthenticationMode.ClientCertificate"/> or <see cref="FleetAuthenticationMode.DeviceCertificate"/>
    /// mode. Either this or <see cref="ClientCertificateThumbprint"/> is required. The exact distinguished name must
    /// match; it is not a substring search.
    /// </summary>
    public string? ClientCertificateSubject { get; init; }

    /// <summary>
    /// Gets the certificate store name used with the subject to locate a client certificate in
    /// <see cref="FleetAuthenticationMode.ClientCertificate"/> or <see cref="FleetAuthenticationMode.DeviceCertificate"/>
    /// mode. Default is <c>My</c>.
    /// </summary>
    public string? ClientCertificateStoreName { get; init; } = "My";

    /// <summary>
    /// Gets whether to search the machine certificate store (<see cref="StoreLocation.LocalMachine"/>) or the current user
    /// certificate store (<see cref="StoreLocation.CurrentUser"/>) in <see cref="FleetAuthenticationMode.ClientCertificate"/>
    /// or <see cref="FleetAuthenticationMode.DeviceCertificate"/> mode. Default is <c>true</c> (machine store).
    /// </summary>
    public bool UseMachineCertificateStore { get; init; } = true;

    /// <summary>
    /// Gets whether certificate and token identity must be backed by non-exportable key material. The current .NET X509
    /// implementation proves that the identity evidence presented by this process uses non-exportable key material; it
    /// does not redefine ordinary certificate option behavior. On Windows, the process's identity files are held with
    /// read-only handles and configured validation must reject missing, malformed, weak, unsupported, stale or exportable
    /// evidence, so it is failed closed even if a single file or bound certificate key is replaced after startup. TPM/KSP/
    /// CNG enforcement is not implemented as a platform identity guarantee here; in this mode the agent requires the
    /// Windows process's identity files to be protected by an ACL that a single principal controls.
    /// </summary>
    public bool RequireHardwareKey { get; init; } = true;

    /// <summary>
    /// Gets whether the agent reports the name of the last user that logged on to this device. This is true account state,
    /// not active sign-in or user presence: the name is only the last account to log on interactively, which can linger
    /// across sign-outs and reboots on a device with no interactive session. The report is omitted unless the interactive
    /// logon cache still identifies a local or Azure/Entra ID user; RDP, service, NTLM, network/remote-access and other
    /// remote logons are intentionally excluded.
    /// </summary>
    public bool ReportLastLoggedOnUser { get; init; } = true;

    /// <summary>
    /// Gets whether a first-contact configuration may be persisted into appsettings.json.
    /// </summary>
    public bool AcceptPortalConfiguration { get; init; } = true;

    /// <summary>
    /// Gets the file containing non-secret persisted identity metadata. When no valid certificate is present the agent creates a
    /// process-local software OAuth client; therefore both certificate and client-credential modes are non-persistent and protected
    /// only by this directory ACL.
    /// </summary>
    public string? IdentityFilePath { get; init; }

    /// <summary>
    /// Validates option combinations that should fail process startup.
    /// </summary>
    /// <returns>The validation result.</returns>
    public FleetOptionsValidationResult Validate()
    {
        // Every problem is collected before returning, so one startup failure reports all bad
        // settings together rather than only the first.
        var errors = new List<string>();
        // With distributed agents off, nothing below is checked, so any mix of values is accepted,
        // including a missing URI, zero limits or an unsupported mode.
        if (!this.Features.DistributedAgentsEnabled)
        {
            return FleetOptionsValidationResult.Valid;
        }

        if (this.Features.DirectAgentCommunicationEnabled)
        {
            errors.Add("Fleet:DirectAgentCommunicationEnabled is set but direct agent-to-agent communication is not implemented. Remove the setting.");
        }

        // Thumbprint, subject and store are checked only in ClientCertificate mode;
        // DeviceCertificate passes this block with none of them set.
        if (this.AuthenticationMode == FleetAuthenticationMode.ClientCertificate)
        {
            var hasThumbprint = !string.IsNullOrWhiteSpace(this.ClientCertificateThumbprint);
            var hasSubject = !string.IsNullOrWhiteSpace(this.ClientCertificateSubject);
            // Equal flags mean both were given or neither was; both are rejected so the
            // certificate choice is never ambiguous.
            if (hasThumbprint == hasSubject)
            {
                errors.Add("Exactly one of Fleet:ClientCertificateThumbprint or Fleet:ClientCertificateSubject is required when Fleet:AuthenticationMode is 'ClientCertificate'.");
            }

            // Runs even when the subject is also set, so a malformed thumbprint adds its own error
            // beside the exactly-one error.
            if (hasThumbprint && !IsSha256Thumbprint(this.ClientCertificateThumbprint!))
            {
                errors.Add("Fleet:ClientCertificateThumbprint must be a SHA-256 thumbprint: 64 hexadecimal characters, optionally separated by spaces or colons.");
            }

            if (string.IsNullOrWhiteSpace(this.ClientCertificateStoreName))
            {
                errors.Add("Fleet:ClientCertificateStoreName must not be blank.");
            }
        }
        else if (this.AuthenticationMode != FleetAuthenticationMode.EntraId
            && this.AuthenticationMode != FleetAuthenticationMode.DeviceCertificate)
        {
            errors.Add("Fleet:AuthenticationMode supports only 'EntraId', 'ClientCertificate' and 'DeviceCertificate'.");
        }

        // The checks are chained so a null or relative URI reports one error and Scheme is never
        // read on a relative Uri, where it throws.
        if (this.ManagementServiceUri is null)
        {
            errors.Add("Fleet:ManagementServiceUri is required when the fleet framework is enabled.");
        }
        else if (!this.ManagementServiceUri.IsAbsoluteUri)
        {
            errors.Add("Fleet:ManagementServiceUri must be an absolute URI.");
        }
        else if (!string.Equals(this.ManagementServiceUri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            errors.Add("Fleet:ManagementServiceUri must use HTTPS.");
        }

        // Only EntraId needs an audience; certificate modes may leave it blank.
        if (this.AuthenticationMode == FleetAuthenticationMode.EntraId
            && string.IsNullOrWhiteSpace(this.ManagementAudience))
        {
            errors.Add("Fleet:ManagementAudience is required when the fleet framework is enabled.");
        }
        // Bounds are inclusive: 30 and 86400 are accepted, 29 is not. The upper bound is one day.
        if (this.HeartbeatIntervalSeconds is < 30 or > 86_400)
        {
            errors.Add("Fleet:HeartbeatIntervalSeconds must be between 30 and 86400.");
        }

        // Inclusive 10 to 3600 seconds, so the default of 60 is within range.
        if (this.RequestPollIntervalSeconds is < 10 or > 3600)
        {
            errors.Add("Fleet:RequestPollIntervalSeconds must be between 10 and 3600.");
        }

        if (this.RequestTimeoutSeconds is < 5 or > 300)
        {
            errors.Add("Fleet:RequestTimeoutSeconds must be between 5 and 300.");
        }

        // Inclusive 4 KiB to 8 MiB; the default 262144 is 256 KiB.
        if (this.MaxPayloadBytes is < 4_096 or > 8_388_608)
        {
            errors.Add("Fleet:MaxPayloadBytes must be between 4096 and 8388608.");
        }

        // A value of zero is rejected, so at least one command is always handled per poll.
        if (this.MaxMessagesPerPoll is < 1 or > 25)
        {
            errors.Add("Fleet:MaxMessagesPerPoll must be between 1 and 25.");
        }

        // Inclusive 256 to 1 MiB characters; the default 65536 lies inside.
        if (this.MaxResultCharacters is < 256 or > 1_048_576)
        {
            errors.Add("Fleet:MaxResultCharacters must be between 256 and 1048576.");
        }

        // Valid is the shared instance, so a passing result never allocates a new record.
        return errors.Count == 0 ? FleetOptionsValidationResult.Valid : new FleetOptionsValidationResult(false, errors);
    }

/// <summary>
/// Returns whether a string is a SHA-256 certificate thumbprint, optionally separated by spaces,
/// hyphens or colons.
/// </summary>
/// <param name="value">The value to evaluate.</param>
/// <returns>True when the value contains 64 hexadecimal characters.</returns>
    private static bool IsSha256Thumbprint(string value)
    {
        var hexDigits = 0;
        foreach (var character in value)
        {
            // Spaces, hyphens and colons are skipped anywhere, so "AB:CD-EF" counts six digits and
            // leading or repeated separators are allowed.
            if (character is ' ' or '-' or ':')
            {
                continue;
            }

            // Uri.IsHexDigit accepts upper and lower case, so mixed-case thumbprints pass.
            if (!Uri.IsHexDigit(character))
            {
                return false;
            }

            hexDigits++;
        }

        // SHA-256 is 32 bytes, which is 64 hex digits; a 40-digit SHA-1 thumbprint fails here.
        return hexDigits == 64;
    }
}

/// <summary>
/// Result of option validation.
/// </summary>
/// <param name="IsValid">A value indicating whether the options are valid.</param>
/// <param name="Errors">The reported validation diagnostics.</param>
public sealed record FleetOptionsValidationResult(bool IsValid, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Gets a valid result.
    /// </summary>
    public static FleetOptionsValidationResult Valid { get; } = new(true, Array.Empty<string>());
}
