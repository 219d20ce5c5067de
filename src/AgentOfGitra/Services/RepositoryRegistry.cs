/*
 * Loads and saves the list of known repositories as indented JSON in one file, by default
 * repositories.json under a Gitra folder in the user's application data.
 */
using System.IO;
using System.Text.Json;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class RepositoryRegistry
{
	private readonly string _path;
	/// <summary>
	/// Serializes loads and saves made through this instance.
	/// </summary>
	private readonly SemaphoreSlim _lock = new(1, 1);
	private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

	public RepositoryRegistry(string? path = null)
	{
		_path = path ?? System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Gitra", "repositories.json");
	}

	public async Task<IReadOnlyList<RepositoryEntry>> LoadAsync(CancellationToken token = default)
	{
		await _lock.WaitAsync(token).ConfigureAwait(false);
		try
		{
			// A missing file means no repositories yet.
			if (!File.Exists(_path))
			{
				return [];
			}
			await using FileStream stream = File.OpenRead(_path);
			// A file holding JSON null, or any entry with a blank path or name, raises
			// InvalidDataException instead of returning partial data.
			RepositoryEntry[] loaded = await JsonSerializer.DeserializeAsync<RepositoryEntry[]>(stream, _options, token).ConfigureAwait(false)
				?? throw new InvalidDataException("The repository registry is empty or invalid.");
			if (loaded.Any(x => x is null || string.IsNullOrWhiteSpace(x.Path) || string.IsNullOrWhiteSpace(x.Name)))
				throw new InvalidDataException("The repository registry contains invalid entries.");
			return loaded;
		}
		finally { _lock.Release(); }
	}

	public async Task SaveAsync(RepositoryEntry[] entries, CancellationToken token = default)
	{
		await _lock.WaitAsync(token).ConfigureAwait(false);
		// Written through AtomicJsonFile while the lock is held.
		try { await AtomicJsonFile.WriteAsync(_path, entries, _options, token).ConfigureAwait(false); }
		finally { _lock.Release(); }
	}
}
