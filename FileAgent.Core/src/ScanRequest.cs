/*
 * Holds the input of one scan; the path, throttle and pause controller come through the
 * constructor, while MaxLargestFiles and WorkerCount have defaults an object initializer can
 * override.
 */
namespace FileAgent.Core;

using System;

public sealed class ScanRequest
{
    public ScanRequest(string path, int progressThrottleMilliseconds = 100, ScanPauseController? pauseController = null)
    {
        RootPath = path;
        ProgressThrottleMilliseconds = progressThrottleMilliseconds;
        PauseController = pauseController;
    }

    public string RootPath { get; }

    public int ProgressThrottleMilliseconds { get; }

    public ScanPauseController? PauseController { get; }

    /// <summary>
    /// ScanService accepts 1 to 10,000; 1,000 matches the largest list the UI offers.
    /// </summary>
    public int MaxLargestFiles { get; init; } = 1000;

    /// <summary>
    /// The processor count is bounded to 2 through 8: a 16-core machine gets 8, a single-core one
    /// gets 2.
    /// </summary>
    public int WorkerCount { get; init; } = Math.Clamp(Environment.ProcessorCount, 2, 8);
}
