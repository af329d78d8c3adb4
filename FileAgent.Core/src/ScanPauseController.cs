/*
 * Lets one thread pause and resume a scan while the scanning code awaits WaitWhilePausedAsync. A
 * non-null resume signal is the paused state, and every read or change of the fields happens under
 * one lock. Paused time adds up across pause periods, and the current period is counted while it
 * runs.
 */
namespace FileAgent.Core;

public sealed class ScanPauseController
{
    private readonly object _sync = new();
    /// <summary>
    /// Non-null exactly while paused; Resume completes it to release every waiter at once.
    /// </summary>
    private TaskCompletionSource<bool>? _resumeSignal;
    private DateTimeOffset? _pausedAt;
    private TimeSpan _completedPauseDuration;

    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _resumeSignal is not null;
            }
        }
    }

    public TimeSpan TotalPausedDuration
    {
        get
        {
            lock (_sync)
            {
                // The running pause is added in, so the value keeps growing while paused.
                var activePause = _pausedAt is { } pausedAt
                    ? DateTimeOffset.Now - pausedAt
                    : TimeSpan.Zero;
                return _completedPauseDuration + activePause;
            }
        }
    }

    public bool Pause()
    {
        lock (_sync)
        {
            if (_resumeSignal is not null)
            {
                return false;
            }

            // Asynchronous continuations keep awaiting code from running inline inside Resume's
            // TrySetResult call.
            _resumeSignal = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously
            );
            _pausedAt = DateTimeOffset.Now;
            return true;
        }
    }

    public bool Resume()
    {
        TaskCompletionSource<bool>? signal;
        lock (_sync)
        {
            signal = _resumeSignal;
            if (signal is null)
            {
                return false;
            }
            if (_pausedAt is { } pausedAt)
            {
                _completedPauseDuration += DateTimeOffset.Now - pausedAt;
            }
            _pausedAt = null;
            _resumeSignal = null;
        }
        // Completed outside the lock after the field is cleared, so a Pause arriving now creates a
        // fresh signal instead of reusing this one.
        signal.TrySetResult(true);
        return true;
    }

    public async Task WaitWhilePausedAsync(
        CancellationToken cancellationToken = default
    )
    {
        // Loops because a new pause may begin right after a resume; returns only once no signal is
        // set, and WaitAsync throws OperationCanceledException if the token is cancelled while
        // waiting.
        while (true)
        {
            Task? signal;
            lock (_sync)
            {
                signal = _resumeSignal?.Task;
            }

            if (signal is null)
            {
                return;
            }

            await signal.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
