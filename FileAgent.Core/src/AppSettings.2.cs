/*
 * Holds mutable user settings: last scan path, accepted terms version and time, and window
 * position, size and maximized state.
 */
namespace FileAgent.Core;

public sealed class AppSettings
{
    public string? LastScanPath { get; set; }
    public string? AcceptedTermsVersion { get; set; }
    public DateTimeOffset? AcceptedTermsAt { get; set; }
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public int WindowWidth { get; set; } = 1440;
    public int WindowHeight { get; set; } = 900;

    public bool IsMaximized { get; set; }
}
