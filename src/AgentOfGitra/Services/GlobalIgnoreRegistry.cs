/*
 * Stores the global ignore settings as indented JSON using web defaults, by default under the
 * roaming application data folder in Gitra/global-ignore.json. One semaphore per instance
 * serializes loads and saves. Saving rejects null rules and rules with NUL characters. Loading
 * returns null for a missing file and throws on content that parses to unusable settings.
 */
using System.Text.Json;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>Durably stores Gitra's opt-in global ignore policy. Incomplete rules are never published.</summary>
public sealed class GlobalIgnoreRegistry
{
    private readonly string _path;
    private readonly SemaphoreSlim _storageLock = new(1, 1);
    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public GlobalIgnoreRegistry(string? path = null) => _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gitra", "global-ignore.json");

    /// <summary>Returns <c>null</c> only when no complete setting has ever been saved.</summary>
    public async Task<GlobalIgnoreSettings?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _storageLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing file yields null, which makes GlobalIgnoreProvider.PrepareAsync publish
            // nothing.
            if (!File.Exists(_path)) return null;
            await using var stream = File.OpenRead(_path);
            var settings = await JsonSerializer.DeserializeAsync<GlobalIgnoreSettings>(stream, _options,
                cancellationToken).ConfigureAwait(false);
            // A JSON null literal or an absent rules property throws here rather than being read
            // as empty rules.
            if (settings is null || settings.Rules is null || settings.Rules.Contains('\0'))
                throw new InvalidDataException("The Gitra ignore settings are invalid.");
            return settings;
        }
        finally { _storageLock.Release(); }
    }

    public async Task SaveAsync(GlobalIgnoreSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Invalid input is rejected before taking the lock, so it never waits behind other storage
        // calls.
        if (settings.Rules is null || settings.Rules.Contains('\0'))
            throw new ArgumentException("Ignore rules must be text without NUL characters.", nameof(settings));
        await _storageLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AtomicJsonFile.WriteAsync(_path, settings, _options, cancellationToken).ConfigureAwait(false);
        }
        finally { _storageLock.Release(); }
    }
}
