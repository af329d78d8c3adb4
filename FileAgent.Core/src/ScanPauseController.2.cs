namespace FileAgent.Core;

/// <summary>
/// Coordinates pausing and resuming scanner workers without stopping the scan.
/// </summary>
public sealed class ScanPauseController
{
    private readonly object _sync = new();
    private TaskCompletionSource<bool>? _resumeSignal;
    private DateTimeOffset? _pausedAt;
    private TimeSpan _completedPauseDuration;

    /// <summary>
    /// Gets whether the scan is currently paused.
    /// </summary>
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

    /// <summary>
    /// Gets the total amount of time the scan has spent paused.
    /// </summary>
    public TimeSpan TotalPausedDuration
    {
        get
        {
            lock (_sync)
            {
                // Adds the running pause; e.g. 30 s from earlier pauses plus one begun 5 s ago
                // gives 35 s.
                return _completedPauseDuration + (_pausedAt is null ? TimeSpan.Zero : DateTimeOffset.Now - _pausedAt.Value);
            }
        }
    }

    /// <summary>
    /// Pauses scanner workers at their next file or directory boundary.
    /// </summary>
    /// <returns>True when the scan was running and is now paused.</returns>
    public bool Pause()
    {
        lock (_sync)
        {
            if (_resumeSignal is not null)
            {
                // Already paused: keep the original start time.
                return false;
            }

            // Continuations run asynchronously so completing this in Resume never runs waiting
            // workers inline on the resuming thread.
            _resumeSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pausedAt = DateTimeOffset.Now;
            return true;
        }
    }

    /// <summary>
    /// Releases all scanner workers waiting on the pause gate.
    /// </summary>
    /// <returns>True when the scan was paused and is now resumed.</returns>
    public bool Resume()
    {
        TaskCompletionSource<bool>? resumeSignal;
        lock (_sync)
        {
            resumeSignal = _resumeSignal;
            if (resumeSignal is null)
            {
                return false;
            }

            if (_pausedAt is DateTimeOffset pausedAt)
            {
                _completedPauseDuration += DateTimeOffset.Now - pausedAt;
            }

            _pausedAt = null;
            _resumeSignal = null;
        }

        // Completed after releasing the lock; state is already cleared, so a Pause racing in here
        // creates a fresh signal.
        resumeSignal.TrySetResult(true);
        return true;
    }

    /// <summary>
    /// Waits at a safe point until the scan is resumed or cancellation is requested.
    /// </summary>
    public async Task WaitWhilePausedAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            Task? pauseTask;
            lock (_sync)
            {
                pauseTask = _resumeSignal?.Task;
            }

            if (pauseTask is null)
            {
                return;
            }

            // Cancellation throws here; after release the loop re-checks because another Pause may
            // have started meanwhile.
            await pauseTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
