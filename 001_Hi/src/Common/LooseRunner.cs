using Microsoft.Extensions.Logging;

namespace Hi.Common;

/// <summary>
/// Runs one action at a time in the background. A request made while one runs waits as the
/// pending one; a newer request replaces a pending one that has not started.
/// </summary>
public sealed class LooseRunner(ILogger logger = null) : IDisposable
{
    readonly object gate = new();
    readonly CancellationTokenSource disposal = new();
    (Action<CancellationToken> Action, CancellationToken Token)? pending;
    bool running;
    bool disposed;

    /// <summary>
    /// Queues <paramref name="action"/>; false once disposed. The token given to the action is
    /// cancelled by <paramref name="cancellationToken"/> or by <see cref="Dispose"/>.
    /// </summary>
    public bool TryRun(Action<CancellationToken> action, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            if (disposed)
                return false;
            pending = (action, cancellationToken);
            if (running)
                return true;
            running = true;
        }
        Task.Run(Drain);
        return true;
    }

    void Drain()
    {
        while (true)
        {
            (Action<CancellationToken> Action, CancellationToken Token) next;
            lock (gate)
            {
                if (pending is null || disposed)
                {
                    running = false;
                    return;
                }
                next = pending.Value;
                pending = null;
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(next.Token, disposal.Token);
            try
            {
                if (!linked.IsCancellationRequested)
                    next.Action(linked.Token);
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
            catch (Exception ex)
            {
                logger?.LogError(ex, "LooseRunner action failed.");
            }
        }
    }

    /// <summary>Drops the pending request and cancels the running one.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            pending = null;
        }
        disposal.Cancel();
    }
}
