/*
 * Runs git commands against a repository's working tree and index: it reads porcelain status,
 * builds per-file diffs and hunks, stages or unstages whole files, file lists, hunks or selected
 * lines, discards changes, adds ignore rules and commits. Every command goes through the injected
 * runner via Git, and its result is checked with EnsureSuccess or RunRequiredAsync. Hunks from
 * GetHunksAsync are turned back into patches and applied to the index with git apply --cached,
 * reversed when unstaging. Untracked files get a new-file diff built in memory, except for WSL
 * locations, where git diff --no-index produces it.
 */
using System.IO;
using System.Text;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class WorkingTreeService(IGitCliRunner git) : GitServiceBase(git), IWorkingTreeService
{
	/// <summary>
	/// The status comes from a full snapshot, so it costs the same single git status call.
	/// </summary>
	public async Task<RepositoryStatus> GetStatusAsync(string path, CancellationToken cancellationToken = default) =>
		(await GetSnapshotAsync(path, cancellationToken).ConfigureAwait(false)).Status;

	public async Task<RepositorySnapshot> GetSnapshotAsync(string path, CancellationToken cancellationToken = default)
	{
		// Porcelain v2 with branch headers lists every untracked file individually and
		// NUL-terminates records, so paths with spaces or newlines split unambiguously.
		GitCommandResult result = await Git.RunAsync(
			path,
			["status", "--porcelain=v2", "--branch", "--untracked-files=all", "-z"],
			null,
			null,
			cancellationToken,
			GitCommandPriority.Background).ConfigureAwait(false);
		EnsureSuccess(result, "Unable to read repository status.");
		// Both parsers read the same output, so the status and the file list come from one git
		// invocation.
		return new(GitStatusParser.Parse(result.StandardOutput), GitStatusParser.ParseChangedFiles(result.StandardOutput));
	}

	public async Task<string> GetDiffAsync(string repositoryPath, ChangedFile file, CancellationToken cancellationToken = default)
	{
		if (file.IsUntracked)
			return await GetUntrackedDiffAsync(repositoryPath, file.Path, cancellationToken).ConfigureAwait(false);

		// Each diff runs only when the status flags report that kind of change, so a staged-only
		// file costs one git call.
		GitCommandResult? unstagedResult = null;
		if (file.Status.HasUnstagedChanges)
		{
			unstagedResult = await Git.RunAsync(repositoryPath, ["diff", "--", file.Path], cancellationToken: cancellationToken).ConfigureAwait(false);
			EnsureSuccess(unstagedResult, "Unable to read unstaged diff.");
		}

		GitCommandResult? stagedResult = null;
		if (file.Status.HasStagedChanges)
		{
			stagedResult = await Git.RunAsync(repositoryPath, ["diff", "--cached", "--", file.Path], cancellationToken: cancellationToken).ConfigureAwait(false);
			EnsureSuccess(stagedResult, "Unable to read staged diff.");
		}

		// Whitespace-only output is dropped, so a staged-only file yields one "=== Staged changes
		// ===" section, and the placeholder text is returned when both sides are empty. Staged
		// changes always come first.
		var sections = new List<string>();
		if (!string.IsNullOrWhiteSpace(stagedResult?.StandardOutput))
			sections.Add("=== Staged changes ===\n" + stagedResult.StandardOutput.TrimEnd());
		if (!string.IsNullOrWhiteSpace(unstagedResult?.StandardOutput))
			sections.Add("=== Unstaged changes ===\n" + unstagedResult.StandardOutput.TrimEnd());
		return sections.Count == 0 ? "No diff available for this file." : string.Join("\n\n", sections);
	}

	/// <summary>
	/// Staged hunks come before unstaged ones, and the second Parse argument is true only for the
	/// index-versus-HEAD diff.
	/// </summary>
	public async Task<IReadOnlyList<DiffHunk>> GetHunksAsync(string repositoryPath, ChangedFile file, CancellationToken cancellationToken = default)
	{
		if (file.IsUntracked)
		{
			var untrackedDiff = await GetUntrackedDiffAsync(repositoryPath, file.Path, cancellationToken).ConfigureAwait(false);
			// Hunks of an untracked file are parsed as unstaged.
			return UnifiedDiffParser.Parse(untrackedDiff, false);
		}

		var allHunks = new List<DiffHunk>();

		if (file.Status.HasStagedChanges)
		{
			GitCommandResult staged = await Git.RunAsync(repositoryPath, ["diff", "--cached", "--", file.Path], cancellationToken: cancellationToken).ConfigureAwait(false);
			EnsureSuccess(staged, "Unable to read staged diff.");
			allHunks.AddRange(UnifiedDiffParser.Parse(staged.StandardOutput, true));
		}

		if (file.Status.HasUnstagedChanges)
		{
			GitCommandResult unstaged = await Git.RunAsync(repositoryPath, ["diff", "--", file.Path], cancellationToken: cancellationToken).ConfigureAwait(false);
			EnsureSuccess(unstaged, "Unable to read unstaged diff.");
			allHunks.AddRange(UnifiedDiffParser.Parse(unstaged.StandardOutput, false));
		}

		return allHunks;
	}

	/// <summary>
	/// The "--" keeps a path that begins with a dash from being read as an option.
	/// </summary>
	public Task StageAsync(string repositoryPath, string filePath, CancellationToken cancellationToken = default) =>
		RunRequiredAsync(repositoryPath, ["add", "--", filePath], "Unable to stage file.", cancellationToken);

	public async Task StageManyAsync(string repositoryPath, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
	{
		if (filePaths.Count == 0) return;
		// Newlines are allowed here because paths are NUL-separated on standard input rather than
		// passed as arguments.
		foreach (var filePath in filePaths) ValidateRelativePath(filePath, true);
		// The :(literal) prefix stops git from treating glob characters as patterns, and ordinal
		// Distinct drops exact duplicates; for example, ["a b", "x*", "a b"] becomes ":(literal)a
		// b\0:(literal)x*\0".
		var pathspec = string.Concat(filePaths.Distinct(StringComparer.Ordinal).Select(path => ":(literal)" + path + "\0"));
		GitCommandResult result = await Git.RunAsync(
			repositoryPath,
			["add", "--pathspec-from-file=-", "--pathspec-file-nul"],
			null,
			null,
			cancellationToken,
			GitCommandPriority.Foreground,
			null,
			Encoding.UTF8.GetBytes(pathspec)).ConfigureAwait(false);
		EnsureSuccess(result, "Unable to stage selected files.");
	}

	public Task UnstageAsync(string repositoryPath, string filePath, CancellationToken cancellationToken = default) =>
		RunRequiredAsync(repositoryPath, ["restore", "--staged", "--", filePath], "Unable to unstage file.", cancellationToken);

	/// <summary>
	/// Uses the same NUL-separated pathspec input as StageManyAsync, and -q keeps reset from
	/// listing the remaining changes.
	/// </summary>
	public async Task UnstageManyAsync(string repositoryPath, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
	{
		if (filePaths.Count == 0) return;
		foreach (var filePath in filePaths) ValidateRelativePath(filePath, true);
		var pathspec = string.Concat(filePaths.Distinct(StringComparer.Ordinal).Select(path => ":(literal)" + path + "\0"));
		GitCommandResult result = await Git.RunAsync(
			repositoryPath,
			["reset", "-q", "--pathspec-from-file=-", "--pathspec-file-nul"],
			null,
			null,
			cancellationToken,
			GitCommandPriority.Foreground,
			null,
			Encoding.UTF8.GetBytes(pathspec)).ConfigureAwait(false);
		EnsureSuccess(result, "Unable to unstage selected files.");
	}

	/// <summary>
	/// Conflicted files are refused, and tracked files must have unstaged changes; staged content
	/// is kept because restore --worktree copies from the index.
	/// </summary>
	public Task DiscardAsync(string repositoryPath, ChangedFile file, CancellationToken cancellationToken = default)
	{
		// Newlines are rejected here because the path goes on the command line.
		ValidateRelativePath(file.Path);
		if (file.IsConflict || (!file.IsUntracked && !file.Status.HasUnstagedChanges))
			throw new InvalidOperationException("This file has no discardable unstaged changes.");
		var pathspec = ":(literal)" + file.Path;
		// Untracked files are deleted with git clean -f; tracked files are restored from the
		// index.
		return file.IsUntracked
			? RunRequiredAsync(repositoryPath, ["clean", "-f", "--", pathspec], "Unable to remove untracked file.", cancellationToken)
			: RunRequiredAsync(repositoryPath, ["restore", "--worktree", "--", pathspec], "Unable to discard changes.", cancellationToken);
	}

	public async Task IgnoreAsync(string repositoryPath, string filePath, bool directory, CancellationToken cancellationToken = default)
	{
		ValidateRelativePath(filePath);
		var rulePath = filePath;
		if (directory)
		{
			// In directory mode the rule targets the parent folder, so "src/app/x.txt" becomes
			// "src/app".
			var separator = rulePath.LastIndexOf('/');
			if (separator < 0) throw new InvalidOperationException("A file in the repository root has no parent folder to ignore.");
			rulePath = rulePath[..separator];
		}
		// Spaces and glob-special characters are backslash-escaped, so "my dir/a[1].txt" becomes
		// "my\ dir/a\[1\].txt".
		var escaped = string.Concat(rulePath.Select(c => c is ' ' or '*' or '?' or '[' or ']' or '\\' ? "\\" + c : c.ToString()));
		// The leading slash anchors the rule to the repository root, and the trailing slash limits
		// it to directories; for example, "src/app" becomes "/src/app/".
		var rule = "/" + escaped + (directory ? "/" : "");
		var ignorePath = Path.Combine(repositoryPath, ".gitignore");
		var existing = File.Exists(ignorePath) ? await File.ReadAllTextAsync(ignorePath, cancellationToken).ConfigureAwait(false) : string.Empty;
		// Lines are compared with any trailing CR removed, so a rule already present in a CRLF
		// file is not appended again.
		if (existing.Split('\n').Any(line => line.TrimEnd('\r') == rule)) return;
		// A newline is inserted first when the file lacks a final one, so the rule does not join
		// the last existing line.
		var separatorText = existing.Length > 0 && !existing.EndsWith('\n') ? "\n" : string.Empty;
		await File.AppendAllTextAsync(ignorePath, separatorText + rule + "\n", new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Rejects empty paths, a leading slash, NUL, CR or LF (unless allowed), and empty, "." or ".."
	/// segments; for example, "a//b", "a/" and "../x" all throw.
	/// </summary>
	private static void ValidateRelativePath(string path, bool allowNewLines = false)
	{
		if (string.IsNullOrEmpty(path)
			|| path.StartsWith('/')
			|| path.Contains('\0')
			|| (!allowNewLines && (path.Contains('\n') || path.Contains('\r')))
			|| path.Split('/').Any(segment => segment is "" or "." or ".."))
		{
			throw new InvalidOperationException("The selected path is not a valid repository file path.");
		}
	}

	/// <summary>
	/// Staging applies the hunk to the index forward, and unstaging applies the same patch
	/// reversed.
	/// </summary>
	public Task StageHunkAsync(string repositoryPath, DiffHunk hunk, CancellationToken cancellationToken = default) =>
		ApplyHunkAsync(repositoryPath, hunk, false, cancellationToken);

	public Task UnstageHunkAsync(string repositoryPath, DiffHunk hunk, CancellationToken cancellationToken = default) =>
		ApplyHunkAsync(repositoryPath, hunk, true, cancellationToken);

	/// <summary>
	/// Only the selected line indices of the hunk go into the partial patch.
	/// </summary>
	public Task StageLinesAsync(string repositoryPath, DiffHunk hunk, IReadOnlySet<int> selectedLineIndices, CancellationToken cancellationToken = default) =>
		ApplyPatchAsync(repositoryPath, hunk.ToPartialPatch(selectedLineIndices), false, cancellationToken);

	public Task UnstageLinesAsync(string repositoryPath, DiffHunk hunk, IReadOnlySet<int> selectedLineIndices, CancellationToken cancellationToken = default) =>
		ApplyPatchAsync(repositoryPath, hunk.ToPartialPatch(selectedLineIndices), true, cancellationToken);

	public async Task CommitAsync(string repositoryPath, string message, CancellationToken cancellationToken = default)
	{
		// The message and staged changes are checked first, so the caller gets a specific error
		// instead of a git failure.
		if (string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException("Commit message is required.");
		if (!await HasStagedChangesAsync(repositoryPath, cancellationToken).ConfigureAwait(false))
			throw new InvalidOperationException("Stage at least one file before committing.");
		await RunRequiredAsync(repositoryPath, ["commit", "-m", message.Trim()], "Unable to create commit.", cancellationToken).ConfigureAwait(false);
	}

	private async Task ApplyHunkAsync(string repositoryPath, DiffHunk hunk, bool reverse, CancellationToken cancellationToken) =>
		await ApplyPatchAsync(repositoryPath, hunk.ToPatch(), reverse, cancellationToken).ConfigureAwait(false);

	private async Task ApplyPatchAsync(string repositoryPath, string patch, bool reverse, CancellationToken cancellationToken)
	{
		// --cached changes only the index and leaves the working file as it is; this path also
		// serves line patches, which report the same hunk error.
		var arguments = new List<string> { "apply", "--cached", "--whitespace=nowarn" };
		if (reverse) arguments.Add("--reverse");
		GitCommandResult result = await Git.RunAsync(repositoryPath, arguments, cancellationToken: cancellationToken, standardInput: patch).ConfigureAwait(false);
		EnsureSuccess(result, "Unable to apply hunk.");
	}

	private async Task<string> GetUntrackedDiffAsync(string repositoryPath, string filePath, CancellationToken cancellationToken)
	{
		// For WSL locations the diff comes from git itself, and the path is checked only as text.
		if (GitRepositoryLocation.Parse(repositoryPath).IsWsl)
		{
			if (filePath.StartsWith('/') || filePath.Split('/').Any(segment => segment is "." or ".."))
				throw new InvalidOperationException("The untracked file is outside the repository.");
			// A trailing slash marks an untracked directory entry.
			if (filePath.EndsWith('/'))
				return "Select a file inside this untracked directory to view its changes.";
			GitCommandResult result = await Git.RunAsync(repositoryPath, ["diff", "--no-index", "--", "/dev/null", filePath], cancellationToken: cancellationToken).ConfigureAwait(false);
			// With --no-index, exit code 1 means the files differ, which is the normal outcome
			// against /dev/null, so only other codes are checked.
			if (result.ExitCode is not 0 and not 1) EnsureSuccess(result, "Unable to read untracked file.");
			return result.StandardOutput;
		}

		// Both paths are resolved before comparing; for example, root C:\r with "..\x" gives
		// relative "..\x", which throws.
		var root = Path.GetFullPath(repositoryPath);
		var file = Path.GetFullPath(Path.Combine(root, filePath));
		var relative = Path.GetRelativePath(root, file);
		if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
			throw new InvalidOperationException("The untracked file is outside the repository.");
		if (Directory.Exists(file))
			return "Select a file inside this untracked directory to view its changes.";
		var bytes = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
		// Any zero byte makes the file count as binary.
		if (bytes.Contains(byte.MinValue)) return $"Binary file: {filePath}";
		var text = Encoding.UTF8.GetString(bytes);
		// "a\nb\n" splits to ["a","b",""], and the empty tail is dropped, giving two lines with no
		// marker. "a\nb" keeps two lines and adds the no-newline marker. Empty text gives "+1,0"
		// with no added lines. CR characters stay inside lines.
		var lines = text.Length == 0 ? [] : text.Split('\n');
		var noNewline = lines.Length > 0 && lines[^1].Length > 0 ? "\n\\ No newline at end of file" : string.Empty;
		if (lines.Length > 0 && lines[^1].Length == 0) lines = lines[..^1];
		var normalizedPath = filePath.Replace('\\', '/');
		var added = string.Join('\n', lines.Select(line => "+" + line));
		return $"diff --git a/{normalizedPath} b/{normalizedPath}\nnew file mode 100644\n--- /dev/null\n+++ b/{normalizedPath}\n@@ -0,0 +1,{lines.Length} @@\n{added}{noNewline}";
	}

	private async Task<bool> HasStagedChangesAsync(string repositoryPath, CancellationToken cancellationToken)
	{
		// Exit code 0 means no staged differences and 1 means some; any other code throws with the
		// stderr text.
		GitCommandResult result = await Git.RunAsync(repositoryPath, ["diff", "--cached", "--quiet"], cancellationToken: cancellationToken).ConfigureAwait(false);
		return result.ExitCode switch
		{
			0 => false,
			1 => true,
			_ => throw new InvalidOperationException(result.StandardError.Trim())
		};
	}
}
