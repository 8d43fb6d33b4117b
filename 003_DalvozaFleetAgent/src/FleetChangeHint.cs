namespace Dalvoza.Fleet.Agent;

/// <summary>
/// Process-wide accelerator for the agent's wake-up behaviour on a shared endpoint. Whoever owns change detection (the
/// AppV5.Agent's inventory monitor, which already records every endpoint event into its own store) calls Record the
/// moment it observes a change, and the agent's next Heartbeat collection is pulled forward instead of waiting the full
/// five minute HeartbeatIntervalSeconds. It is only informational by construction: Pending is the number of changes seen
/// since the last completed collection (saturating, never wraps), and a transmit failure restores the full cycle through
/// CancelImminentCollection rather than retrying eagerly, so it can never spin, starve the other workers, or get the
/// device throttled. Multiple independent tenant agents share the process-global counter; see Acknowledge.
/// </summary>
public static class FleetChangeHint
{
    /// <summary>
    /// Saturation ceiling. Pending saturates exactly here and never wraps, so a tampered or runaway counter cannot
    /// overflow into a negative value.
    /// </summary>
    private const int Cap = 100_000;

    /// <summary>
    /// A single lock guards the counter, the version and the current source together, so a waiter
    /// never pairs a version with the wrong source.
    /// </summary>
    private static readonly object Gate = new();

    // Only ever read and written while holding Gate, as are the version and the changed-source below.
    private static int s_pending;

    // Nonce for detecting the first change strictly after a cycle began. Paired with the current changed-source because
    // the two must be read together, atomically, to see a consistent snapshot.
    private static long s_version;

    /// <summary>
    /// Replaced on every Record; a completed source is never reused, so each wait sees only changes
    /// after its version.
    /// </summary>
    private static TaskCompletionSource s_changed = NewSource();

    /// <summary>
    /// Changes recorded and not yet accounted for. Saturates rather than wrapping; zero when nothing pending.
    /// </summary>
    public static int Pending
    {
        get
        {
            lock (Gate)
            {
                return s_pending;
            }
        }
    }

    /// <summary>
    /// Monotonic nonce that increases only when <see cref="Record"/> observes a change. The agent reads it at the start
    /// of a cycle and passes it back to <see cref="WaitForNewerAsync"/> so a change that arrives while the cycle is
    /// actually collecting pulls the next one forward immediately instead of being lost.
    /// </summary>
    public static long Version
    {
        get
        {
            lock (Gate)
            {
                return s_version;
            }
        }
    }

    /// <summary>
    /// Non-null while anything is pending, null when up to date.
    /// </summary>
    public static int? PendingOrNull
    {
        get
        {
            var pending = Pending;
            // Zero maps to null; the counter is never negative, so a positive value always means
            // work is outstanding.
            return pending > 0 ? pending : null;
        }
    }

    /// <summary>
    /// Record that the endpoint has <paramref name="count"/> more changes awaiting transmission and wake the agent if it
    /// is parked. Intended for the shared-process integration where the AppV5.Agent monitor owns change detection.
    /// Cheap and safe to call at arbitrarily high frequency; never throws for a positive count.
    /// </summary>
    /// <param name="count">The number of additional changes, which must be positive and defaults to one.</param>
    public static void Record(int count = 1)
    {
        // Zero or negative counts are ignored and neither bump the version nor wake a waiter.
        if (count <= 0)
        {
            return;
        }

        TaskCompletionSource toRelease;
        lock (Gate)
        {
            // Widened to long so a count near int.MaxValue cannot overflow before the cap; for
            // example, 99,999 plus 5 stores 100,000.
            s_pending = (int)Math.Min((long)s_pending + count, Cap);
            // The version increases on every accepted call, even when the counter is already at
            // the cap, so a waiter is still woken.
            s_version++;
            toRelease = s_changed;
            // The new source is installed under the lock before release, so a waiter arriving next
            // captures the fresh task, not the completed one.
            s_changed = NewSource();
        }

        // Completed outside the lock; with asynchronous continuations, waiters do not run on this
        // thread while it holds Gate.
        toRelease.TrySetResult();
    }

    /// <summary>
    /// Subtract only the <paramref name="count"/> changes a completed transmission actually carried, never Reset.
    /// Changes recorded after collection completed stay pending and pull the next cycle forward immediately. On the
    /// agent's first cycle there is no hint at all (the bootstrap looks nothing up), so a change recorded before the
    /// first heartbeat is not lost: it survives here into the following cycle, which is the entire point of hooking this
    /// before transmission rather than after it.
    /// </summary>
    /// <param name="count">The number of changes the completed transmission carried.</param>
    public static void Acknowledge(int count)
    {
        lock (Gate)
        {
            // A negative count is treated as zero and the result is floored at zero, so
            // over-acknowledging with 10 against 3 pending leaves 0.
            s_pending = Math.Max(0, s_pending - Math.Max(0, count));
        }
    }

    /// <summary>
    /// Zero the counter unconditionally. Reserved for explicit operator action and tests; the agent never calls this.
    /// </summary>
    public static void Reset()
    {
        lock (Gate)
        {
            // Only the counter is cleared; the version and waiters are unchanged, so a parked wait
            // is not woken by this call.
            s_pending = 0;
        }
    }

    /// <summary>
    /// Complete once a change has been recorded since <paramref name="seen"/> was read. Already complete when a change
    /// arrived in the meantime, so a change that races the start of a cycle is never missed. Never captures a Task that
    /// is about to be replaced.
    /// </summary>
    public static Task WaitForNewerAsync(long seen, CancellationToken cancellationToken)
    {
        Task waiting;
        lock (Gate)
        {
            // A version that moved since the caller read it returns at once, which covers a change
            // landing between the read and this call.
            if (s_version != seen)
            {
                return Task.CompletedTask;
            }

            waiting = s_changed.Task;
        }

        // Cancellation ends only this wait; the shared source is left uncompleted for other
        // waiters.
        return waiting.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Continuations run asynchronously so TrySetResult in Record cannot run waiter code inline on
    /// the recording thread.
    /// </summary>
    private static TaskCompletionSource NewSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
