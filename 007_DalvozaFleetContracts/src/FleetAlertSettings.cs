namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// Fleet-wide change alert settings, one shared row.
///
/// One change something makes on many devices, defenses paused or
/// turned on, a policy applied, is swept into one notification by
/// the portal: after a quiet period no change completes, the
/// portal notifies the designated operator group with what
/// happened. A change made on one device alone still notifies
/// immediately and separately; that per device alert is not
/// governed by these settings.
///
/// One setting, which may be on everywhere at once, decides what
/// counts as every: a percentage of the fleet. Devices count
/// since last seen, same as Control Tower: silent past that just
/// aged out. The floor keeps small fleets from being everywhere
/// at three devices; percentage two of two is everywhere,
/// one floor is not the idea either way.
///
/// The notification goes out on one channel, our own email, when
/// one is wired up, or the team's channel of a configured
/// connector (Teams, Slack) when it is not. The portal decides
/// which; the channel name is what the settings show.
/// </summary>
public sealed class FleetAlertSettings
{
    /// <summary>
    /// Lower and upper bounds for FleetWidePercent; the setter does not enforce them, so callers
    /// that validate input must check against these.
    /// </summary>
    public const int MinPercent = 1;
    public const int MaxPercent = 100;
    /// <summary>
    /// Upper bound for MinDevices, likewise not enforced by the property itself.
    /// </summary>
    public const int MaxMinDevices = 100_000;

    /// <summary>
    /// Carried with the settings row; nothing in this type changes it.
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// On: a change made on at least this percentage of devices is
    /// a fleet-wide change, and its one notification names the
    /// count.
    /// </summary>
    public bool FleetWideEnabled { get; set; } = true;

    /// <summary>1 to 100, default fifty.</summary>
    public int FleetWidePercent { get; set; } = 50;

    /// <summary>
    /// Floor under the percentage: small fleets are everywhere at
    /// this many devices, not at their half the hard way. Default
    /// three.
    /// </summary>
    public int MinDevices { get; set; } = 3;

    /// <summary>
    /// Whether the notification goes out on a channel or queues
    /// where the fleet's portal or list endpoint reads it without
    /// a channel to deliver on.
    /// </summary>
    public bool NotifyEnabled { get; set; }

    /// <summary>
    /// The channel the notification writes to: the email
    /// channel's name when we email it (Notify = email), or a
    /// configured connector's name the portal found in this
    /// environment's connections (Notify = connector, the
    /// default). The portal babysits this name across ConnectorKit
    /// reimports: when the chosen channel still lives, that
    /// channel's current URL wins over one typed into the settings
    /// row, so a channel moved behind another proxy keeps firing.
    /// </summary>
    public string NotifyChannel { get; set; }

    /// <summary>
    /// The channels the environment's connections could notify on,
    /// the source the babysit chose from: our own email channel
    /// first (Kind = email), then a team's channel of a configured
    /// connector (Teams, Slack). Empty when the environment allows
    /// no connector outbound or the operator made no connector
    /// reachable.
    /// </summary>
    public List<FleetAlertChannel> AvailableChannels { get; set; } = new();

    public string UpdatedBy { get; set; }
    /// <summary>
    /// Null until the row has been saved by someone.
    /// </summary>
    public DateTimeOffset? UpdatedUtc { get; set; }

    /// <summary>
    /// Devices counting as every in a fleet of this size: the
    /// percentage of devices since last seen, or MinDevices when
    /// the percentage is lower, ceiling, and never below one. Zero
    /// when fleet-wide is off, which no change counts as.
    /// </summary>
    public int Threshold(int totalDevices) =>
        !FleetWideEnabled || totalDevices <= 0
            ? 0
            : Math.Max(
                Math.Max(
                    (int)Math.Ceiling(totalDevices * FleetWidePercent / 100.0),
                    MinDevices),
                1);

    /// <summary>
    /// True when a change on this many devices is fleet-wide in a
    /// fleet of this size.
    /// </summary>
    public bool IsFleetWide(int devices, int totalDevices) =>
        Threshold(totalDevices) is var t && t > 0 && devices >= t;
}

/// <summary>
/// A notify-capable outbound channel: a configured connector, or
/// our own email channel (Kind text/html, Name empty or the
/// platform's default channel name, which the portal resolves).
/// </summary>
public sealed record FleetAlertChannel(string Name, string Kind);
