using System.Text.Json;
using FileAgent.Core;

namespace FileAgent.Infrastructure.Windows;

/// <summary>
/// Keeps the settings, the accepted terms among them, in settings.json under
/// %LocalAppData%\FileAgent (UsageTerms section 3). A missing or unreadable file gives the
/// defaults.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    public JsonSettingsStore(string? directory = null)
    {
        _path = Path.Combine(directory ?? AppDataFiles.DefaultDirectory, "settings.json");
    }

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, Options, cancellationToken).ConfigureAwait(false)
                ?? new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new AppSettings();
        }
    }

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return AppDataFiles.WriteAtomicallyAsync(
            _path,
            stream => JsonSerializer.SerializeAsync(stream, settings, Options, cancellationToken));
    }
}
