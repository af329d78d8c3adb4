using System.Text;
using FileAgent.Core;

namespace FileAgent.Infrastructure.Windows;

/// <summary>
/// Writes dated text lines to one file a day under %LocalAppData%\FileAgent\Logs and removes log
/// files older than 14 days when it starts (UsageTerms section 6). A log that cannot be written
/// never stops the program.
/// </summary>
public sealed class FileAppLogger : IAppLogger
{
    private static readonly TimeSpan Retention = TimeSpan.FromDays(14);

    private readonly object _sync = new();
    private readonly string _directory;

    public FileAppLogger(string? directory = null)
    {
        _directory = directory ?? Path.Combine(AppDataFiles.DefaultDirectory, "Logs");
        RemoveExpiredLogs();
    }

    public void Info(string eventName, string message) => Write("INFO", eventName, message);

    public void Error(string eventName, Exception exception) => Write("FEHLER", eventName, exception.ToString());

    private void Write(string level, string eventName, string message)
    {
        var now = DateTime.Now;
        // One line per event: line breaks inside a message (stack traces) are folded.
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {eventName}: {message.Replace("\r", string.Empty).Replace("\n", " | ")}{Environment.NewLine}";
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(Path.Combine(_directory, $"FileAgent-{now:yyyy-MM-dd}.log"), line, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private void RemoveExpiredLogs()
    {
        try
        {
            if (!Directory.Exists(_directory))
            {
                return;
            }

            var limit = DateTime.Now - Retention;
            foreach (var file in new DirectoryInfo(_directory).EnumerateFiles("*.log"))
            {
                if (file.LastWriteTime < limit)
                {
                    file.Delete();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
