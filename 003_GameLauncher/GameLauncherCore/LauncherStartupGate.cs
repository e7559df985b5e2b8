namespace GameLauncherCore;

/// <summary>
/// Keeps a sign-in and the launcher's restart after a self-update apart: a sign-in holds the restart off
/// while it runs, and once the restart is under way no new sign-in may start.
/// </summary>
public sealed class LauncherStartupGate
{
    public enum StartupPhase
    {
        Open,
        Updating,
    }

    readonly object _lock = new();
    int _holds;
    TaskCompletionSource _released = Completed();

    /// <summary>The gate of this start; an open one until App sets the updater's.</summary>
    public static LauncherStartupGate Current { get; set; } = new();

    public StartupPhase Phase { get; private set; }

    /// <summary>Holds the restart off until <paramref name="hold"/> is disposed; false once a restart began.</summary>
    public bool TryHoldRestart(ref IDisposable hold)
    {
        lock (_lock)
        {
            if (Phase == StartupPhase.Updating) return false;
            if (_holds++ == 0) _released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            hold = new Hold(this);
            return true;
        }
    }

    /// <summary>Marks the restart under way and waits until no sign-in holds it.</summary>
    public Task BeginRestartAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            Phase = StartupPhase.Updating;
            return _released.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>The restart did not happen after all: sign-ins may start again.</summary>
    public void Reopen()
    {
        lock (_lock) Phase = StartupPhase.Open;
    }

    void Release()
    {
        lock (_lock)
        {
            if (--_holds == 0) _released.TrySetResult();
        }
    }

    static TaskCompletionSource Completed()
    {
        var done = new TaskCompletionSource();
        done.SetResult();
        return done;
    }

    sealed class Hold : IDisposable
    {
        LauncherStartupGate? _gate;

        public Hold(LauncherStartupGate gate) => _gate = gate;

        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
