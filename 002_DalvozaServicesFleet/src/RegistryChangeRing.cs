using Dalvoza.Fleet.Contracts;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// Bounded, thread-safe buffer of registry changes, oldest dropped first. A
/// mass write - say Group Policy rewriting everything at a refresh - must not
/// be able to grow it without limit.
/// </summary>
internal sealed class RegistryChangeRing
{
    internal const int Capacity = 1000;

    private readonly int _capacity;

    private readonly object _gate = new();

    private readonly LinkedList<RegistryChangeEvent> _events = new();

    internal RegistryChangeRing(int capacity = Capacity)
    {
        // A capacity below one is raised to one, so the ring always keeps the latest change.
        _capacity = Math.Max(1, capacity);
    }

    internal void Add(RegistryChangeEvent change)
    {
        lock (_gate)
        {
            _events.AddLast(change);
            // Oldest entries go first, so after a burst the ring holds the newest capacity
            // changes.
            while (_events.Count > _capacity)
                _events.RemoveFirst();
        }
    }

    /// <summary>
    /// The newest changes in recorded order, and whether older ones were dropped
    /// to fit.
    /// </summary>
    internal (List<RegistryChangeEvent> Events, bool Truncated) Newest(int max)
    {
        lock (_gate)
        {
            // A max of zero or less returns nothing, flagged truncated whenever the ring holds
            // anything.
            var skip = Math.Max(0, _events.Count - max);
            return (_events.Skip(skip).ToList(), skip > 0);
        }
    }
}
