/*
 * Stores the workspace list as indented web-default JSON, by default at Gitra/workspaces.json
 * under the application data folder. One semaphore serializes loads and saves on this instance.
 * When the file is missing, loading returns an in-memory "default" workspace holding the given
 * repositories' paths and writes nothing. A file that is present must deserialize and pass
 * validation, or InvalidDataException is thrown.
 */
using System.IO;
using System.Text.Json;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class WorkspaceRegistry
{
	private readonly string _path;
	private readonly SemaphoreSlim _lock = new(1, 1);
	private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

	public WorkspaceRegistry(string? path = null)
	{
		_path = path ?? System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Gitra", "workspaces.json");
		// The folder is created up front so that later saves have a directory to write into.
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!);
	}

	public async Task<WorkspaceStore> LoadAsync(IReadOnlyList<RepositoryEntry> existing, CancellationToken token = default)
	{
		await _lock.WaitAsync(token).ConfigureAwait(false);
		try
		{
			if (!File.Exists(_path))
			{
				return new WorkspaceStore(
				[
					new WorkspaceEntry("default", "Default", existing.Select(x => x.Path).ToList())
				], "default");
			}
			await using FileStream stream = File.OpenRead(_path);
			WorkspaceStore loaded = await JsonSerializer.DeserializeAsync<WorkspaceStore>(stream, _options, token).ConfigureAwait(false)
				?? throw new InvalidDataException("The workspace registry is empty or invalid.");
			// Requires at least one workspace, and every entry must be non-null with an Id, a Name
			// and a path list. Ids must be unique under ordinal comparison, so two entries with
			// the id "default" make loading throw.
			if (loaded.Workspaces is not { Count: > 0 }
				|| loaded.Workspaces.Any(x => x is null || string.IsNullOrWhiteSpace(x.Id)
					|| string.IsNullOrWhiteSpace(x.Name) || x.RepositoryPaths is null)
				|| loaded.Workspaces.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != loaded.Workspaces.Count)
				throw new InvalidDataException("The workspace registry contains invalid entries.");
			return loaded;
		}
		finally { _lock.Release(); }
	}

	public async Task SaveAsync(WorkspaceStore store, CancellationToken token = default)
	{
		await _lock.WaitAsync(token).ConfigureAwait(false);
		// Writes through AtomicJsonFile while holding the same lock as LoadAsync.
		try { await AtomicJsonFile.WriteAsync(_path, store, _options, token).ConfigureAwait(false); }
		finally { _lock.Release(); }
	}
}
