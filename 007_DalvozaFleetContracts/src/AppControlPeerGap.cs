namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// A policy some of this device's peers apply that this device does not. Display-only, never a
/// per-device truth claim.
/// </summary>
public sealed record AppControlPeerGap(string PolicyId, string Name, int PeerPercent);
