/*
 * Stores the access profiles and the profile each repository uses in one JSON file, by default
 * under the roaming application data folder. LoadAsync reads and validates that file and returns
 * an empty store when the file does not exist. The change methods edit the caller's store in
 * memory and then rewrite the whole file through AtomicJsonFile. One semaphore serializes loads
 * and writes on this instance, so each edit and its write run without overlapping another call.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Keeps the access profiles and which profile each repository uses.
/// </summary>
public sealed class AccessProfileRegistry
{
	private readonly string _path;
	private readonly SemaphoreSlim _lock = new(1, 1);
	/// <summary>
	/// Web defaults write camelCase property names and read them without regard to case; enums are
	/// stored as their names.
	/// </summary>
	private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

	public AccessProfileRegistry(string? path = null)
	{
		_path = path ?? System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Gitra", "access-profiles.json");
	}

	public async Task<AccessProfileStore> LoadAsync(CancellationToken token = default)
	{
		await _lock.WaitAsync(token).ConfigureAwait(false);
		try
		{
			if (!File.Exists(_path))
			{
				return new AccessProfileStore([], []);
			}
			await using FileStream stream = File.OpenRead(_path);
			AccessProfileStore loaded = await JsonSerializer.DeserializeAsync<AccessProfileStore>(stream, _options, token).ConfigureAwait(false)
				?? throw new InvalidDataException("The access profile registry is empty or invalid.");
			// A file can parse yet still leave a list null, or hold a profile that is null or has
			// a blank id or name. Rejecting these cases here lets the other methods use the lists
			// without null checks.
			if (loaded.Profiles is null || loaded.RepositorySettings is null
				|| loaded.Profiles.Any(x => x is null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Name)))
				throw new InvalidDataException("The access profile registry contains invalid entries.");
			return loaded;
		}
		finally { _lock.Release(); }
	}

	public Task AssignRepositoryProfileAsync(AccessProfileStore store, string repositoryPath, string profileId, CancellationToken token = default) =>
		UpdateAsync(store, () =>
		{
			// Paths are matched without regard to case, so assigning C:\Repo after c:\repo
			// replaces the old entry instead of adding a second one.
			store.RepositorySettings.RemoveAll(x => string.Equals(x.RepositoryPath, repositoryPath, StringComparison.OrdinalIgnoreCase));
			store.RepositorySettings.Add(new RepositoryAccessSetting(repositoryPath, profileId));
		}, token);

	public Task SaveProfileAsync(AccessProfileStore store, AccessProfile profile, CancellationToken token = default) =>
		UpdateAsync(store, () =>
		{
			var index = store.Profiles.FindIndex(x => x.Id == profile.Id);
			if (index < 0) store.Profiles.Add(profile);
			else store.Profiles[index] = profile;
		}, token);

	/// <summary>Repositories that used the profile fall back to the default Git configuration.</summary>
	public Task RemoveProfileAsync(AccessProfileStore store, string profileId, CancellationToken token = default) =>
		UpdateAsync(store, () =>
		{
			store.Profiles.RemoveAll(x => x.Id == profileId);
			store.RepositorySettings.RemoveAll(x => x.AccessProfileId == profileId);
		}, token);

	/// <summary>
	/// The edit runs inside the lock together with its write. If the write fails, the in-memory
	/// store keeps the edit while the file keeps its previous content.
	/// </summary>
	private async Task UpdateAsync(AccessProfileStore store, Action change, CancellationToken token)
	{
		await _lock.WaitAsync(token).ConfigureAwait(false);
		try
		{
			change();
			await AtomicJsonFile.WriteAsync(_path, store, _options, token).ConfigureAwait(false);
		}
		finally { _lock.Release(); }
	}
}
