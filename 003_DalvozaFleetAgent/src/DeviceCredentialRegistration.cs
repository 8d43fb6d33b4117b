using Dalvoza.Fleet.Contracts;
using Dalvoza.Fleet.Security;

namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Wires a device-credential attestation in front of registration, with one bounded recovery step when the
/// management service refuses the device credential at registration.
/// </summary>
public static class DeviceCredentialRegistration
{
    /// <summary>
    /// Whether a registration result is the service refusing the device credential itself — the one case that
    /// warrants attesting again.
    /// </summary>
    /// <remarks>
    /// A transport failure, an unreachable service and other refusals carry no verdict on the certificate, so they
    /// do not trigger a second attestation.
    /// </remarks>
    public static bool IsCredentialRefusal(AgentRegistrationRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only a 4xx rejection carrying one of these two codes counts; any other code or outcome
        // leaves the credential untouched.
        return result.Outcome == AgentRegistrationOutcome.Rejected
            && result.ErrorCode is "HW-AUTH-001"
                or "HW-IDENT-002";
    }

    /// <summary>
    /// Registers the device, ensuring a credential first and, when the management service refuses that credential,
    /// reporting it, ensuring a new one and registering once more.
    /// </summary>
    /// <param name="identity">The device identity coordinator.</param>
    /// <param name="register">The registration pass, run with the credential already applied.</param>
    /// <param name="log">Where a refusal is recorded.</param>
    /// <param name="cancellationToken">Cancels the whole pass.</param>
    /// <remarks>
    /// Recovery is one step deep and is taken at most once per invocation. It is skipped when the refused
    /// credential was just issued, or when the renewed credential has the same key id as the refused one.
    /// </remarks>
    public static async Task<AgentRegistrationRunResult> RegisterAsync(DeviceIdentityCoordinator identity,
        Func<CancellationToken, Task<AgentRegistrationRunResult>> register, IFleetLog log,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(log);

        DeviceCredentialResult credential = await identity.EnsureCredentialAsync(cancellationToken).ConfigureAwait(false);
        if (!credential.IsReady)
        {
            return ToRegistrationResult(credential);
        }

        // Recorded before registering so the refused key can be reported by id; with no current
        // key id there is nothing to report and no recovery is attempted.
        string? signedWith = identity.Current?.KeyId;

        AgentRegistrationRunResult result = await register(cancellationToken).ConfigureAwait(false);
        if (!IsCredentialRefusal(result) || signedWith is null)
        {
            return result;
        }

        if (credential.IsNewlyIssued)
        {
            // The certificate was just issued, so re-attesting in this cycle would not change the answer.
            log.Write(FleetLogLevel.Warning, "The management service refused a fleet certificate it has just " +
                $"issued ({result.ErrorCode}). Not re-attesting again in this cycle.");
            return result;
        }

        log.Write(FleetLogLevel.Warning, "The management service refused this device's fleet certificate at " +
            $"registration ({result.ErrorCode}). Re-attesting once before retrying.");

        // Reporting the refused key before ensuring again is what lets the coordinator replace it
        // rather than return the same credential.
        identity.ReportRejected(signedWith);

        credential = await identity.EnsureCredentialAsync(cancellationToken).ConfigureAwait(false);
        if (!credential.IsReady)
        {
            return ToRegistrationResult(credential);
        }

        string? renewedWith = identity.Current?.KeyId;
        // Comparison is ordinal; an unchanged or missing key id returns the first refusal rather
        // than repeating an attempt that would be refused again.
        if (renewedWith is null || string.Equals(renewedWith, signedWith, StringComparison.Ordinal))
        {
            // The credential did not change, so registering again would repeat the refused attempt.
            return result;
        }

        // The second registration result is returned as is, even if it is another refusal, so
        // recovery never loops.
        return await register(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a credential result the agent cannot act on into the registration result the rest of the agent reacts
    /// to.
    /// </summary>
    public static AgentRegistrationRunResult ToRegistrationResult(DeviceCredentialResult credential)
    {
        ArgumentNullException.ThrowIfNull(credential);

        // Failures where there is nothing to sign with map to NotConfigured, service verdicts to
        // Rejected, and anything else, including unknown failures, to Failed.
        return credential.Failure switch
        {
            // No Entra-issued identity, or no usable key — nothing to sign with.
            DeviceCredentialFailure.NotJoined or DeviceCredentialFailure.KeyUnavailable
                => new AgentRegistrationRunResult(AgentRegistrationOutcome.NotConfigured, null, null,
                    credential.ErrorCode, credential.Detail),

            // The service revoked this identity.
            DeviceCredentialFailure.Revoked
                => new AgentRegistrationRunResult(AgentRegistrationOutcome.Rejected, null, null,
                    "HW-AGENT-003", credential.Detail),

            DeviceCredentialFailure.KeyConflict
                => new AgentRegistrationRunResult(AgentRegistrationOutcome.Rejected, null, null,
                    "HW-IDENT-003", credential.Detail),

            // The service answered and refused the credential.
            DeviceCredentialFailure.Refused
                => new AgentRegistrationRunResult(AgentRegistrationOutcome.Rejected, null, null,
                    credential.ErrorCode ?? "HW-AUTH-001", credential.Detail),

            _ => new AgentRegistrationRunResult(AgentRegistrationOutcome.Failed, null, null,
                credential.ErrorCode, credential.Detail)
        };
    }
}
