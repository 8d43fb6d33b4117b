using System.Text.Json.Serialization;

namespace Dalvoza.Fleet.Contracts;

/// <summary>
/// One switch on FleetClientConfiguration: what it is called, what turning it on reports,
/// and which group it appears under.
/// </summary>
public sealed record ClientSignal (

   string Key,

   string Label, string Description, string Group

 );
