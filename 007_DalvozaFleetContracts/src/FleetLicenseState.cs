namespace Dalvoza.Fleet.Contracts;

/// <summary>The state of a site's licence, in priority order.</summary>
public enum FleetLicenseState
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no member.
    /// </summary>
    Missing = 1,
    NotYetValid,
    Active,
    ExpiringSoon,
    Expired,
    InvalidSignature,
    InvalidBinding,
    UnsupportedSchema,
    UnknownSigningKey,
    UnsupportedAlgorithm,
    Corrupt,
    Replaced,
    Revoked,
    ConfigurationError,
}
