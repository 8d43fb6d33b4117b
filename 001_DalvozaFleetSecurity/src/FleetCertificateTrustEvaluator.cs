using System.Collections.Immutable;

namespace Dalvoza.Fleet.Security;

/// <summary>
/// An issuing certificate authority as the deployment knows it.
/// </summary>
/// <param name="TenantId">The tenant the trust anchor belongs to. Empty is never a valid tenant.</param>
/// <param name="Thumbprint">
/// The authority certificate's SHA-256 thumbprint, as a normalized key (see
/// <see cref="FleetCertificateTrustEvaluator.IsValidThumbprint"/>).
/// </param>
/// <param name="Enabled">Whether the authority may still vouch for a presented certificate.</param>
/// <param name="NotBeforeUtc">Start of the authority certificate's validity window, UTC.</param>
/// <param name="NotAfterUtc">End of the authority certificate's validity window, UTC.</param>
public readonly record struct FleetCertificateAuthorityDescriptor(
    Guid TenantId,
    string Thumbprint,
    bool Enabled,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc);

/// <summary>
/// The outcome of applying the installed trust anchors to a presented certificate.
/// </summary>
/// <remarks>
/// A caller that receives anything but <see cref="IsAllowed"/> must refuse the connection. The tenant is carried
/// only on an allow: a denied certificate has established no tenant at all, and no value here may be
/// interpreted as one on that path.
/// </remarks>
public readonly record struct FleetCertificateTrustResult
{
    private FleetCertificateTrustResult(bool isAllowed, Guid tenantId, string? authorityThumbprint, string? errorCode, string? reason)
    {
        IsAllowed = isAllowed;
        TenantId = tenantId;
        AuthorityThumbprint = authorityThumbprint;
        ErrorCode = errorCode;
        Reason = reason;
    }

    /// <summary>True when the presented certificate chains to an authority installed on this deployment.</summary>
    public bool IsAllowed { get; }

    /// <summary>
    /// Owning tenant derived from the accepting authority. Empty unless <see cref="IsAllowed"/> is
    /// <see langword="true"/>.
    /// </summary>
    public Guid TenantId { get; }

    /// <summary>Thumbprint of the authority that vouched for the presented certificate. Null when denied.</summary>
    public string? AuthorityThumbprint { get; }

    /// <summary>The code for a denial (HW-CERT-00x). Null when allowed.</summary>
    public string? ErrorCode { get; }

    /// <summary>Why the certificate was refused. Null when allowed. Never carries key or token material.</summary>
    public string? Reason { get; }

    /// <summary>Permits the certificate, deriving <paramref name="tenantId"/> from its issuing authority.</summary>
    public static FleetCertificateTrustResult Allow(Guid tenantId, string authorityThumbprint)
    {
        // An allow without a tenant would let the caller admit a device into no tenant, so it is
        // refused at construction.
        if (tenantId == Guid.Empty)
        {
            throw new ArgumentException("A permitted certificate must resolve to a tenant.", nameof(tenantId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(authorityThumbprint);

        return new FleetCertificateTrustResult(true, tenantId, authorityThumbprint, errorCode: null, reason: null);
    }

    /// <summary>Refuses the certificate.</summary>
    public static FleetCertificateTrustResult Deny(string reason, string? errorCode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // Denials without an explicit code fall back to HW-CERT-001; no Deny call in this file
        // passes a code, so every denial from Evaluate carries HW-CERT-001.
        return new FleetCertificateTrustResult(
            false,
            Guid.Empty,
            authorityThumbprint: null,
            errorCode: errorCode ?? "HW-CERT-001",
            reason: reason);
    }
}

/// <summary>
/// Applies the installed trust anchors to a presented device certificate.
/// </summary>
/// <remarks>
/// The tenant is derived from the trust anchor that vouches for the certificate - it is never asserted by the device,
/// and never derived from a thumbprint alone.
/// </remarks>
public static partial class FleetCertificateTrustEvaluator
{
    /// <summary>
    /// Decides whether a presented certificate may be admitted.
    /// </summary>
    /// <param name="leaf">Identity read from the presented leaf certificate.</param>
    /// <param name="issuerThumbprints">
    /// SHA-256 thumbprint of every certificate in the presented chain after the leaf, in any order. Intermediates
    /// included by the device are NOT trusted by virtue of being included: only a thumbprint matching an installed
    /// <paramref name="authorities"/> entry establishes anything.
    /// </param>
    /// <param name="authorities">The installed anchors, keyed by normalized thumbprint.</param>
    /// <param name="now">Current UTC time, injected for deterministic tests.</param>
    /// <returns>
    /// Allow carrying the tenant derived from the accepting anchor, or deny with a secret-free reason.
    /// </returns>
    public static FleetCertificateTrustResult Evaluate(
        FleetCertificateIdentity leaf,
        ImmutableArray<string> issuerThumbprints,
        IReadOnlyDictionary<string, FleetCertificateAuthorityDescriptor> authorities,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(authorities);

        // A default struct has a null thumbprint; it is denied rather than looked up.
        if (string.IsNullOrWhiteSpace(leaf.Thumbprint))
        {
            return FleetCertificateTrustResult.Deny("The presented certificate could not be identified.");
        }

        // A certificate outside its own validity window vouches for nothing, whoever signed it.
        if (!leaf.IsTimeValid(now))
        {
            return FleetCertificateTrustResult.Deny("The presented certificate is outside its validity window.");
        }

        if (issuerThumbprints.IsDefaultOrEmpty)
        {
            return FleetCertificateTrustResult.Deny("The presented certificate does not chain to any certificate authority.");
        }

        foreach (var issuerThumbprint in issuerThumbprints)
        {
            // Blank entries are skipped so that one empty slot in the presented chain does not end
            // the walk.
            if (string.IsNullOrWhiteSpace(issuerThumbprint))
            {
                continue;
            }

            // A chain entry equal to the leaf's own thumbprint ends evaluation with a denial, even
            // if a later entry would have matched an installed authority.
            if (string.Equals(issuerThumbprint, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return FleetCertificateTrustResult.Deny("The presented certificate is self-signed and cannot vouch for itself.");
            }

            // Only the dictionary lookup establishes trust. Presented thumbprints are normalized
            // first because the keys are normalized; Normalize is defined elsewhere in this
            // partial class.
            if (!authorities.TryGetValue(Normalize(issuerThumbprint), out var authority))
            {
                continue;
            }

            // The first installed authority found decides the result: a disabled or out-of-window
            // match denies at once and later chain entries are never tried.
            if (!authority.Enabled)
            {
                return FleetCertificateTrustResult.Deny("The certificate authority that issued this certificate has been disabled.");
            }

            // Both ends of the authority window are inclusive, the same as the leaf's IsTimeValid.
            if (now < authority.NotBeforeUtc || now > authority.NotAfterUtc)
            {
                return FleetCertificateTrustResult.Deny("The certificate authority that issued this certificate is outside its validity window.");
            }

            if (authority.TenantId == Guid.Empty)
            {
                return FleetCertificateTrustResult.Deny("The certificate authority that issued this certificate is not associated with a tenant.");
            }

            // The allow carries the descriptor's stored thumbprint, not the presented string, so
            // callers see the normalized key.
            return FleetCertificateTrustResult.Allow(authority.TenantId, authority.Thumbprint);
        }

        return FleetCertificateTrustResult.Deny("The presented certificate was not issued by a certificate authority registered with this deployment.");
    }

    /// <summary>
    /// True when <paramref name="normalized"/> is a well-formed SHA-256 thumbprint: 64 uppercase hex characters.
    /// </summary>
    public static bool IsValidThumbprint(string? normalized)
    {
        // Lowercase hex is rejected, so a thumbprint must be uppercased before this check passes.
        return normalized is { Length: 64 } && normalized.All(char.IsAsciiHexDigitUpper);
    }
}
