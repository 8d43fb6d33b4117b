using System.Runtime.CompilerServices;

namespace Dalvoza.Services.Agent;

/// <summary>
/// A small static registry the Ask-AI workspace uses to repaint its status indicator as soon as the
/// AI state may have changed. Subscribers are held weakly, so a closed consumer is dropped on the
/// next raise.
/// </summary>
public static class AiStateNotifier
{
    private static readonly object Gate = new();
    private static readonly List<WeakReference<Action>> Subscribers = new();
    private static readonly ConditionalWeakTable<object, List<Action>> Anchors = new();
    private static readonly List<Action> StaticHandlers = new();

    /// <summary>Registers a handler to invoke when the workspace's AI state may have changed.</summary>
    public static void Subscribe(Action handler)
    {
        if (handler is null)
            return;

        lock (Gate)
        {
            // The delegate is anchored to its target, so it lives as long as the consumer does,
            // while the list itself only keeps a weak reference.
            if (handler.Target is { } target)
                Anchors.GetOrCreateValue(target).Add(handler);
            else
                StaticHandlers.Add(handler);
            Subscribers.Add(new WeakReference<Action>(handler));
        }
    }

    /// <summary>Invokes every live subscriber on the UI thread (and prunes collected ones).</summary>
    public static void Raise()
    {
        List<Action> live = new();

        lock (Gate)
        {
            // Walking backwards lets RemoveAt prune dead entries without skipping the next one.
            for (var i = Subscribers.Count - 1; i >= 0; i--)
            {
                if (Subscribers[i].TryGetTarget(out var handler))
                    live.Add(handler);
                else
                    Subscribers.RemoveAt(i);          // That consumer has been collected.
            }
        }

        // Handlers run outside the lock, so a handler that subscribes or raises again cannot
        // deadlock.
        if (live.Count == 0)
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        // With no application dispatcher, as in tests, handlers run on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => Invoke(live));
            return;
        }

        Invoke(live);
    }

    private static void Invoke(List<Action> handlers)
    {
        foreach (var handler in handlers)
        {
            try
            {
                handler();
            }
            catch
            {
                // Best effort: a broken indicator must never crash an AI call.
            }
        }
    }
}
