using System;
using System.Collections.Concurrent;
using BepInEx.Logging;

namespace ValheimTwitch.Networking;

/// <summary>
/// Hops work off the websocket thread onto Valheim's main thread (queue drained by
/// InvokePending), so handlers can touch Unity/Valheim objects directly.
/// </summary>
public static class MainThreadDispatcher
{
    /// <summary>
    /// A concurrent queue, because the websocket thread enqueues while the main thread drains.
    /// </summary>
    private static readonly ConcurrentQueue<Action> Actions = new ConcurrentQueue<Action>();
    private static ManualLogSource _log;

    public static void Init(ManualLogSource log) => _log = log;

    public static void Enqueue(Action action)
    {
        if (action != null) Actions.Enqueue(action);
    }

    /// <summary>
    /// Call this on the main thread. It runs until the queue is empty, so actions enqueued during
    /// the drain run in the same pass.
    /// </summary>
    public static void InvokePending()
    {
        while (Actions.TryDequeue(out var action))
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Keep draining and keep the game alive, but log the failure.
                _log?.LogError($"MainThreadDispatcher: swallowed exception in queued action: {ex}");
            }
        }
    }

    /// <summary>
    /// Discards queued actions without running them.
    /// </summary>
    public static void Clear()
    {
        while (Actions.TryDequeue(out _))
        {
        }
    }
}
