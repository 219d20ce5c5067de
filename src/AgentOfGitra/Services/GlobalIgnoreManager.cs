using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Edits the global ignore rules that <see cref="GlobalIgnoreProvider"/> hands to every git command of the program.
/// </summary>
public sealed class GlobalIgnoreManager(GlobalIgnoreRegistry registry)
{
    public string Rules { get; private set; } = string.Empty;

    /// <summary>Loads the saved rules, creating an empty set on first start. Returns a warning when they cannot be read.</summary>
    public async Task<string?> InitializeAsync()
    {
        try
        {
            var settings = await registry.LoadAsync().ConfigureAwait(false);
            if (settings is null)
            {
                settings = new GlobalIgnoreSettings(string.Empty, true);
                await registry.SaveAsync(settings).ConfigureAwait(false);
            }
            Rules = settings.Rules;
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return "Global ignore rules could not be loaded: " + exception.Message;
        }
    }

    public async Task<GlobalIgnoreSettings?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var settings = await registry.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (settings is not null) Rules = settings.Rules;
        return settings;
    }

    public void Save(GlobalIgnoreSettings settings) => SaveAsync(settings.Rules).GetAwaiter().GetResult();

    public async Task SaveAsync(string rules, CancellationToken cancellationToken = default)
    {
        await registry.SaveAsync(new GlobalIgnoreSettings(rules, true), cancellationToken).ConfigureAwait(false);
        Rules = rules;
    }
}
