/*
 * Numbered from 0, so an unset AhView reads Events.
 */
namespace Dalvoza.ViewModels;

public enum AhView
{
    Events,
    FleetImpact,
    Publishers,
    Applications,
    Decisions
}
