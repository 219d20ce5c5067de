/*
 * Saves and restores a window's size and maximized state as indented JSON, using the web
 * serializer defaults. Load returns null when the file is missing, unreadable, malformed or out of
 * range, leaving the caller to pick defaults. SaveAsync makes sure the folder exists and hands the
 * write to AtomicJsonFile.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOfGitra.Services;

public sealed record WindowPreferences(
    double Width,
    double Height,
    bool IsMaximized);

public sealed class WindowPreferencesStore
{
    private static readonly JsonSerializerOptions Options = new(
        JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public WindowPreferencesStore(string? path = null)
    {
        // A null path uses a Gitra folder in the user's ApplicationData. A caller-supplied path
        // replaces it entirely.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Gitra",
            "window.json");
    }

    public WindowPreferences? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var value = JsonSerializer.Deserialize<WindowPreferences>(
                File.ReadAllText(_path),
                Options);

            // Both sizes must be finite and within inclusive ranges: width 900 to 10000 and height
            // 560 to 10000. A width of 800 discards the whole record rather than clamping it.
            return value is not null &&
                   double.IsFinite(value.Width) &&
                   double.IsFinite(value.Height) &&
                   value.Width is >= 900 and <= 10000 &&
                   value.Height is >= 560 and <= 10000
                ? value
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            JsonException or NotSupportedException)
        {
            // Only I/O, access, JSON and unsupported-format errors become null. Any other
            // exception propagates.
            return null;
        }
    }

    public Task SaveAsync(
        WindowPreferences preferences,
        CancellationToken token = default)
    {
        // GetFullPath turns a bare name like "window.json" into a path whose directory is not
        // empty. CreateDirectory does nothing when the folder already exists.
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
        Directory.CreateDirectory(directory);
        return AtomicJsonFile.WriteAsync(
            _path,
            preferences,
            Options,
            token);
    }
}
