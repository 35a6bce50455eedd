// Stand-in for the machining engine's player thread (PacePlayer): one thread that plays a
// sequence of actions, pausing between them ("pace points"), and runs queued jobs at those points.
using System.Collections.Concurrent;

namespace Hi.MachiningProcs;

/// <summary>Work that the player runs on its thread at a pace point.</summary>
public interface IPacePointJob
{
    void RunAtPacePoint(PacePlayer player, CancellationToken cancellationToken);
}

public class PacePlayer : IDisposable
{
    private readonly object gate = new();
    private readonly ConcurrentQueue<(IPacePointJob Job, CancellationToken Token, TaskCompletionSource Done)> jobs = new();
    private Thread thread;
    private CancellationTokenSource cancellation = new();
    private bool isLocked, isRunning, isFinished, pauseRequested, stepOnce;
    private long runCount;

    /// <summary>The actions played by <see cref="Start"/>.</summary>
    public Func<IEnumerable<Action>> PlayeeSource { get; set; }

    public event Action<bool> IsLockedChangedEvent;
    public event Action<bool> IsRunningChangedEvent;
    public event Action<bool> IsFinishedChangedEvent;

    public bool IsOnPlayerThread => thread != null && Thread.CurrentThread == thread;
    public bool IsLocked => isLocked;
    public bool IsRunning => isRunning;
    public bool IsFinished => isFinished;
    public bool IsRunningOneShot { get; private set; }
    /// <summary>True while a started play is in progress (running or paused).</summary>
    public bool IsRunLive => isLocked && !IsRunningOneShot;
    public long RunCount => Interlocked.Read(ref runCount);
    public CancellationToken CancellationToken => cancellation.Token;

    /// <summary>Starts playing <see cref="PlayeeSource"/>; false when a play is already locked.</summary>
    public bool Start() => Start(false);

    /// <summary>Starts the play, stepping to its first pace point and pausing there when <paramref name="stepping"/>.</summary>
    private bool Start(bool stepping)
    {
        lock (gate)
        {
            if (isLocked || thread != null)
                return false;
            if (cancellation.IsCancellationRequested)
                cancellation = new CancellationTokenSource();
            pauseRequested = stepOnce = stepping;
            SetFinished(false);
            SetLocked(true);
            Interlocked.Increment(ref runCount);
            var source = PlayeeSource;
            thread = new Thread(() => Play(source?.Invoke() ?? [], false)) { IsBackground = true, Name = nameof(PacePlayer) };
            thread.Start();
        }
        RaisePending();
        return true;
    }

    public void Pause()
    {
        lock (gate) { pauseRequested = true; Monitor.PulseAll(gate); }
    }

    public void Resume()
    {
        lock (gate) { pauseRequested = false; Monitor.PulseAll(gate); }
    }

    /// <summary>Plays up to the next pace point, then pauses; starts the play when none is locked.</summary>
    public void RunToNextPace()
    {
        lock (gate)
        {
            pauseRequested = true;
            stepOnce = true;
            Monitor.PulseAll(gate);
        }
        if (!isLocked && !isFinished)
            Start(true);
    }

    /// <summary>Abandons the current play at its next pace point and waits for the thread.</summary>
    public void Terminate()
    {
        Thread t;
        lock (gate)
        {
            cancellation.Cancel();
            pauseRequested = false;
            Monitor.PulseAll(gate);
            t = thread;
        }
        if (t != null && t != Thread.CurrentThread)
            t.Join();
    }

    /// <summary>Terminates any play and returns to the ready state.</summary>
    public void Reset()
    {
        Terminate();
        lock (gate)
        {
            cancellation = new CancellationTokenSource();
            SetFinished(false);
        }
        RaisePending();
    }

    /// <summary>
    /// Queues <paramref name="job"/> to run at the next pace point of the locked play; false when no
    /// play is locked.
    /// </summary>
    public bool TryRunAtPacePoint(IPacePointJob job, CancellationToken cancellationToken, out Task task, bool priority)
    {
        lock (gate)
        {
            if (!isLocked || thread == null)
            {
                task = null;
                return false;
            }
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            cancellationToken.Register(() => done.TrySetCanceled(cancellationToken));
            jobs.Enqueue((job, cancellationToken, done));
            Monitor.PulseAll(gate);
            task = done.Task;
            return true;
        }
    }

    /// <summary>
    /// Runs <paramref name="run"/> as a one-shot play on a fresh player thread; false when a play is
    /// locked.
    /// </summary>
    public bool TryStartOneShot(Action<PacePlayer> run, ref Task task)
    {
        lock (gate)
        {
            if (isLocked || thread != null)
                return false;
            if (cancellation.IsCancellationRequested)
                cancellation = new CancellationTokenSource();
            pauseRequested = false;
            IsRunningOneShot = true;
            SetLocked(true);
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            task = done.Task;
            thread = new Thread(() =>
            {
                try { Play([() => run(this)], true); }
                finally { done.TrySetResult(); }
            }) { IsBackground = true, Name = nameof(PacePlayer) };
            thread.Start();
        }
        RaisePending();
        return true;
    }

    private void Play(IEnumerable<Action> actions, bool oneShot)
    {
        lock (gate)
            SetRunning(true);
        RaisePending();
        bool completed = false;
        try
        {
            foreach (var action in actions)
            {
                if (!PacePoint())
                    break;
                action?.Invoke();
            }
            completed = !cancellation.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            RunPendingJobs();
            lock (gate)
            {
                thread = null;
                IsRunningOneShot = false;
                if (!oneShot && completed)
                    SetFinished(true);
                SetRunning(false);
                SetLocked(false);
                Monitor.PulseAll(gate);
            }
            RaisePending();
            FailPendingJobs();
        }
    }

    /// <summary>Runs queued jobs and waits while paused; false when the play is cancelled.</summary>
    private bool PacePoint()
    {
        while (true)
        {
            RunPendingJobs();
            bool? proceed = null;
            lock (gate)
            {
                if (cancellation.IsCancellationRequested)
                    proceed = false;
                else if (stepOnce)
                {
                    stepOnce = false;
                    proceed = true;
                }
                else if (!pauseRequested)
                {
                    SetRunning(true);
                    proceed = true;
                }
                else
                {
                    SetRunning(false);
                    if (jobs.IsEmpty && pendingEvents.Count == 0)
                        Monitor.Wait(gate);
                }
            }
            RaisePending();
            if (proceed.HasValue)
                return proceed.Value;
        }
    }

    private void RunPendingJobs()
    {
        while (jobs.TryDequeue(out var item))
        {
            if (item.Token.IsCancellationRequested)
            {
                item.Done.TrySetCanceled(item.Token);
                continue;
            }
            try
            {
                item.Job.RunAtPacePoint(this, item.Token);
                item.Done.TrySetResult();
            }
            catch (OperationCanceledException ex)
            {
                item.Done.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                item.Done.TrySetException(ex);
            }
        }
    }

    private void FailPendingJobs()
    {
        while (jobs.TryDequeue(out var item))
            item.Done.TrySetCanceled();
    }

    private readonly List<Action> pendingEvents = new();

    // The setters run under the gate and only queue their event; RaisePending raises the queued
    // events after the gate is released, so a handler may call back into the player.
    private void SetLocked(bool value)
    {
        if (isLocked == value) return;
        isLocked = value;
        pendingEvents.Add(() => IsLockedChangedEvent?.Invoke(value));
    }

    private void SetRunning(bool value)
    {
        if (isRunning == value) return;
        isRunning = value;
        pendingEvents.Add(() => IsRunningChangedEvent?.Invoke(value));
    }

    private void SetFinished(bool value)
    {
        if (isFinished == value) return;
        isFinished = value;
        pendingEvents.Add(() => IsFinishedChangedEvent?.Invoke(value));
    }

    private void RaisePending()
    {
        Action[] events;
        lock (gate)
        {
            events = pendingEvents.ToArray();
            pendingEvents.Clear();
        }
        foreach (var raise in events)
            raise();
    }

    public void Dispose()
    {
        Terminate();
    }
}
