namespace Dalvoza.Fleet.Agent;

/// <summary>
/// The agent's own stable identity, kept on the device. A record, so a store that substitutes the
/// certified agent id returns a <c>with</c> copy rather than changing what is stored.
/// </summary>
/// <param name="AgentId">The fleet agent identifier sent with every request.</param>
/// <param name="CreatedAtUtc">When the identity was first created.</param>
/// <param name="CreatedByVersion">The agent version that created it.</param>
/// <param name="SchemaVersion">The identity file's schema.</param>
public sealed record AgentIdentity(Guid AgentId, DateTimeOffset CreatedAtUtc, string CreatedByVersion, int SchemaVersion);
