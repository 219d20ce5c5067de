/*
 * Reads a conflicted file's state from Git and writes its resolution back, all through the git
 * command line. GetConflictContentAsync collects the unmerged index stages, the decoded working
 * copy and stage 1–3 blobs, and labels for the merge, cherry-pick or rebase in progress. It also
 * returns a snapshot of the index entries and a SHA-256 of the working file.
 * SaveAndStageResolutionAsync must be handed that snapshot back and aborts if either part changed.
 * It then stores the resolved bytes as a blob, swaps the file on disk and stages it, or removes
 * the file and its index entries, restoring a backup if staging fails.
 */
using AgentOfGitra.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOfGitra.Services;

public sealed class ConflictResolverService : GitServiceBase, IConflictResolverService
{
    /// <summary>
    /// Emits no byte order mark and throws on invalid bytes, so a bad file fails to decode instead
    /// of getting substituted characters. Content saved with this encoding gets no preamble.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// These are Git's modes for regular and executable files; symbolic links, submodules and every
    /// other mode are rejected.
    /// </summary>
    private static readonly string[] SupportedRegularModes = ["100644", "100755"];

    public ConflictResolverService(IGitCliRunner git) : base(git) { }

    /// <summary>
    /// Stage 1 is the base, 2 is ours and 3 is theirs. An absent stage yields a null blob: ours and
    /// theirs then become empty text, the base stays null, and the two presence flags record which
    /// sides existed.
    /// </summary>
    public async Task<ConflictContent> GetConflictContentAsync(
        string repositoryPath,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var entries = await GetIndexEntriesAsync(repositoryPath, filePath, cancellationToken).ConfigureAwait(false);
        EnsureSupportedEntries(entries);
        // The working copy's encoding is returned so that a save writes with the same encoding,
        // and its hash goes into the snapshot.
        var working = await ReadWorkingCopyAsync(ResolveWorkingTreePath(repositoryPath, filePath), cancellationToken).ConfigureAwait(false);
        // The three blob reads and the context lookup are started without awaiting so they can run
        // concurrently; Result is read only after WhenAll.
        var oursBytes = GetBlobBytesAsync(repositoryPath, FindEntry(entries, 2)?.ObjectId, cancellationToken);
        var baseBytes = GetBlobBytesAsync(repositoryPath, FindEntry(entries, 1)?.ObjectId, cancellationToken);
        var theirsBytes = GetBlobBytesAsync(repositoryPath, FindEntry(entries, 3)?.ObjectId, cancellationToken);
        var context = GetConflictContextAsync(repositoryPath, cancellationToken);
        await Task.WhenAll(oursBytes, baseBytes, theirsBytes, context).ConfigureAwait(false);

        var ours = DecodeBlob(oursBytes.Result, "ours");
        var baseContent = DecodeBlob(baseBytes.Result, "base");
        var theirs = DecodeBlob(theirsBytes.Result, "theirs");
        var oursEntry = FindEntry(entries, 2);
        var theirsEntry = FindEntry(entries, 3);
        return new ConflictContent(
            ours ?? string.Empty,
            baseContent,
            theirs ?? string.Empty,
            working.Content,
            working.Encoding,
            oursEntry is not null,
            theirsEntry is not null,
            oursEntry?.Mode,
            theirsEntry?.Mode,
            new ConflictSnapshot(entries, working.Hash),
            context.Result);
    }

    public async Task SaveAndStageResolutionAsync(
        string repositoryPath,
        string filePath,
        string resolvedContent,
        Encoding encoding,
        ConflictSnapshot expectedSnapshot,
        bool deleteFile,
        string? resultMode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expectedSnapshot);
        // A null mode, or any mode other than the two regular ones, fails here, even for a
        // deletion. Past this point resultMode is non-null.
        if (!SupportedRegularModes.Contains(resultMode, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("Only regular text files can be resolved in the built-in editor.");
        }

        var fullPath = ResolveWorkingTreePath(repositoryPath, filePath);
        await EnsureSnapshotUnchangedAsync(repositoryPath, filePath, fullPath, expectedSnapshot, cancellationToken).ConfigureAwait(false);
        if (deleteFile)
        {
            await RemoveAndStageAsync(repositoryPath, filePath, fullPath, expectedSnapshot, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The encoding's preamble is prepended, so a file read with a UTF-8 BOM is saved with one,
        // while StrictUtf8 content gets none. The same bytes go to git and to disk, so the staged
        // blob matches the file.
        var bytes = EncodeWithPreamble(resolvedContent, encoding);
        // hash-object -w stores the blob read from stdin and prints its id, which update-index
        // later records.
        var hash = await Git.RunAsync(
            repositoryPath,
            GitCommandArguments.FromArray("hash-object", "-w", "--stdin"),
            standardInput: bytes,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        EnsureSuccess(hash, "Unable to store the resolved file content.");
        var objectId = hash.StandardOutput.Trim();
        if (objectId.Length == 0)
        {
            throw new InvalidOperationException("Git did not return an object id for the resolved content.");
        }

        // Rechecked after the git call, so a change made in the meantime still stops the save
        // before the file is touched.
        await EnsureSnapshotUnchangedAsync(repositoryPath, filePath, fullPath, expectedSnapshot, cancellationToken).ConfigureAwait(false);
        await ReplaceAndStageAsync(repositoryPath, filePath, fullPath, bytes, resultMode!, objectId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The new content is written to a temporary file in the same directory, the original is moved
    /// aside to a backup, and the temporary file is moved into place before staging. If staging or
    /// any later step fails, the installed file is deleted and the backup is moved back. GUID names
    /// keep both generated files from colliding with existing ones.
    /// </summary>
    private async Task ReplaceAndStageAsync(
        string repositoryPath,
        string filePath,
        string fullPath,
        byte[] bytes,
        string mode,
        string objectId,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("The conflict file has no parent directory.");
        // The parent directory may not exist when the working file is absent; CreateDirectory does
        // nothing if it already exists.
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".gitra-{Guid.NewGuid():N}.tmp");
        var backupPath = Path.Combine(directory, $".gitra-{Guid.NewGuid():N}.bak");
        var hadOriginal = File.Exists(fullPath);
        var replacementInstalled = false;
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
            // Cancellation is honoured after the temporary write and before the original is
            // touched.
            cancellationToken.ThrowIfCancellationRequested();
            if (hadOriginal)
            {
                File.Move(fullPath, backupPath);
            }

            File.Move(temporaryPath, fullPath);
            replacementInstalled = true;
            var stage = await Git.RunAsync(
                repositoryPath,
                GitCommandArguments.FromArray("update-index", "--add", "--cacheinfo", mode, objectId, filePath),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            EnsureSuccess(stage, "Unable to stage the resolved file.");
            TryDelete(backupPath);
        }
        catch
        {
            // The installed file is removed first, then the backup is moved back over the path.
            // When no original existed, nothing is restored and the path is left empty.
            if (replacementInstalled)
            {
                TryDelete(fullPath);
            }

            if (hadOriginal && File.Exists(backupPath))
            {
                File.Move(backupPath, fullPath, overwrite: true);
            }

            throw;
        }
        finally
        {
            TryDelete(temporaryPath);
            if (!replacementInstalled)
            {
                TryDelete(backupPath);
            }
        }
    }

    /// <summary>
    /// Moves the file to a backup rather than deleting it, so it can be moved back if update-index
    /// fails; the backup is deleted only after staging succeeds. When the working file is already
    /// missing, only the index is updated.
    /// </summary>
    private async Task RemoveAndStageAsync(
        string repositoryPath,
        string filePath,
        string fullPath,
        ConflictSnapshot expectedSnapshot,
        CancellationToken cancellationToken)
    {
        await EnsureSnapshotUnchangedAsync(repositoryPath, filePath, fullPath, expectedSnapshot, cancellationToken).ConfigureAwait(false);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("The conflict file has no parent directory.");
        var backupPath = Path.Combine(directory, $".gitra-{Guid.NewGuid():N}.bak");
        var moved = false;
        try
        {
            if (File.Exists(fullPath))
            {
                File.Move(fullPath, backupPath);
                moved = true;
            }

            var stage = await Git.RunAsync(
                repositoryPath,
                GitCommandArguments.FromArray("update-index", "--force-remove", "--", filePath),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            EnsureSuccess(stage, "Unable to stage the file deletion.");
            TryDelete(backupPath);
        }
        catch
        {
            if (moved && File.Exists(backupPath))
            {
                File.Move(backupPath, fullPath, overwrite: true);
            }
            throw;
        }
    }

    /// <summary>
    /// The index entries, compared in stage order with the entries' own equality, and the working
    /// file hash must both match the snapshot. A file missing both then and now has a null hash on
    /// both sides and matches. If the conflict was resolved elsewhere, GetIndexEntriesAsync throws
    /// its own message instead.
    /// </summary>
    private async Task EnsureSnapshotUnchangedAsync(
        string repositoryPath,
        string filePath,
        string fullPath,
        ConflictSnapshot expected,
        CancellationToken cancellationToken)
    {
        var currentEntries = await GetIndexEntriesAsync(repositoryPath, filePath, cancellationToken).ConfigureAwait(false);
        var currentHash = await GetWorkingCopyHashAsync(fullPath, cancellationToken).ConfigureAwait(false);
        if (!expected.IndexEntries.SequenceEqual(currentEntries) ||
            !string.Equals(expected.WorkingCopyHash, currentHash, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The conflict changed after it was opened. Reload it before saving your resolution.");
        }
    }

    /// <summary>
    /// With -z, each record is "mode id stage\tpath" terminated by NUL, so only the part before the
    /// tab is split and paths containing spaces stay intact. For example, "100644 abc123
    /// 2\tsrc/a.cs" gives stage 2, mode 100644 and id abc123. Records with fewer than three fields,
    /// or a stage outside 1–3, are skipped.
    /// </summary>
    private async Task<IReadOnlyList<ConflictIndexEntry>> GetIndexEntriesAsync(
        string repositoryPath,
        string filePath,
        CancellationToken cancellationToken)
    {
        var result = await Git.RunAsync(
            repositoryPath,
            GitCommandArguments.FromArray("ls-files", "--unmerged", "--stage", "-z", "--", filePath),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to inspect conflict index stages.");

        var entries = new List<ConflictIndexEntry>();
        foreach (var record in result.StandardOutput.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var tab = record.IndexOf('\t');
            var metadata = (tab >= 0 ? record[..tab] : record)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (metadata.Length >= 3 && int.TryParse(metadata[2], out var stage) && stage is >= 1 and <= 3)
            {
                entries.Add(new ConflictIndexEntry(stage, metadata[0], metadata[1]));
            }
        }

        if (entries.Count == 0)
        {
            throw new InvalidOperationException("The selected file no longer has unmerged index stages.");
        }

        // Sorting by stage gives a fixed order, so snapshots can be compared element by element.
        return entries.OrderBy(entry => entry.Stage).ToArray();
    }

    /// <summary>
    /// A missing stage returns null without running git. Raw bytes are captured so encoding
    /// detection sees the blob unchanged; the text output is re-encoded as UTF-8 only when no bytes
    /// were captured.
    /// </summary>
    private async Task<byte[]?> GetBlobBytesAsync(string repositoryPath, string? objectId, CancellationToken cancellationToken)
    {
        if (objectId is null) return null;
        var result = await Git.RunAsync(
            repositoryPath,
            GitCommandArguments.FromArray("cat-file", "blob", objectId),
            captureOutputBytes: true,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to read a conflict index blob.");
        return result.StandardOutputBytes ?? Encoding.UTF8.GetBytes(result.StandardOutput);
    }

    /// <summary>
    /// The branch name comes from symbolic-ref, which fails on a detached HEAD; that case gives
    /// "current work". MERGE_HEAD, CHERRY_PICK_HEAD and REBASE_HEAD are tried in that order, and
    /// the first that resolves picks the labels. With none of them, Generic is returned.
    /// </summary>
    private async Task<ConflictContext> GetConflictContextAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var current = await Git.RunAsync(
            repositoryPath,
            GitCommandArguments.FromArray("symbolic-ref", "--quiet", "--short", "HEAD"),
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        var currentBranch = current.ExitCode == 0 ? current.StandardOutput.Trim() : "current work";

        var mergeHead = await TryResolveSpecialHeadAsync(repositoryPath, "MERGE_HEAD", cancellationToken).ConfigureAwait(false);
        if (mergeHead is not null)
        {
            // The current branch is excluded so that the incoming side is not described by the
            // current branch's own name when both point at the same commit.
            var incoming = await DescribeCommitAsync(repositoryPath, mergeHead, currentBranch, cancellationToken).ConfigureAwait(false);
            return new ConflictContext(
                "Merge",
                $"Current branch: {currentBranch}",
                "Base: common ancestor",
                $"Incoming ref/commit: {incoming}",
                $"Keep {currentBranch}",
                $"Keep {incoming}",
                null);
        }

        var cherryHead = await TryResolveSpecialHeadAsync(repositoryPath, "CHERRY_PICK_HEAD", cancellationToken).ConfigureAwait(false);
        if (cherryHead is not null)
        {
            var incoming = await DescribeCommitAsync(repositoryPath, cherryHead, null, cancellationToken).ConfigureAwait(false);
            return new ConflictContext(
                "Cherry-pick",
                $"Current branch: {currentBranch}",
                "Base: commit parent",
                $"Picked commit: {incoming}",
                $"Keep {currentBranch}",
                "Keep picked commit",
                null);
        }

        var rebaseHead = await TryResolveSpecialHeadAsync(repositoryPath, "REBASE_HEAD", cancellationToken).ConfigureAwait(false);
        if (rebaseHead is not null)
        {
            var incoming = await DescribeCommitAsync(repositoryPath, rebaseHead, null, cancellationToken).ConfigureAwait(false);
            return new ConflictContext(
                "Rebase",
                "Updated branch",
                "Base: commit parent",
                $"Your commit: {incoming}",
                "Keep updated branch",
                "Keep your commit",
                null);
        }

        return ConflictContext.Generic;
    }

    /// <summary>
    /// Exit code 1 is taken as the ref not existing. Other failures throw with git's error text, or
    /// with a message naming the ref when stderr is blank.
    /// </summary>
    private async Task<string?> TryResolveSpecialHeadAsync(string repositoryPath, string name, CancellationToken cancellationToken)
    {
        var result = await Git.RunAsync(
            repositoryPath,
            GitCommandArguments.FromArray("rev-parse", "--verify", "--quiet", name),
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        if (result.ExitCode == 1) return null;
        if (result.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.StandardError) ? $"Unable to inspect {name}." : result.StandardError.Trim());
        return string.IsNullOrWhiteSpace(result.StandardOutput) ? null : result.StandardOutput.Trim();
    }

    /// <summary>
    /// Prefers the first local or remote branch pointing at the commit, other than excludedBranch.
    /// If there is none, it uses the short hash and subject, such as "a1b2c3d Fix parser", and as a
    /// last resort the first 8 characters of the hash.
    /// </summary>
    private async Task<string> DescribeCommitAsync(string repositoryPath, string commitHash, string? excludedBranch, CancellationToken cancellationToken)
    {
        var refs = await Git.RunAsync(repositoryPath, GitCommandArguments.FromArray(
            "for-each-ref",
            "--format=%(refname:short)",
            "--points-at=" + commitHash,
            "refs/heads",
            "refs/remotes"), cancellationToken: cancellationToken, priority: GitCommandPriority.Visible).ConfigureAwait(false);
        if (refs.IsSuccess)
        {
            var named = refs.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(value => !string.Equals(value, excludedBranch, StringComparison.Ordinal));
            if (named is not null) return named;
        }

        var subject = await Git.RunAsync(
            repositoryPath,
            GitCommandArguments.FromArray("show", "-s", "--format=%h %s", commitHash),
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        return subject.IsSuccess && !string.IsNullOrWhiteSpace(subject.StandardOutput)
            ? subject.StandardOutput.Trim()
            : commitHash[..Math.Min(8, commitHash.Length)];
    }

    /// <summary>
    /// The byte order mark is checked before the NUL test because UTF-16 and UTF-32 text contains
    /// zero bytes. Without a mark, a zero in the first 8192 bytes means binary, and anything else
    /// must be strict UTF-8. The side argument names the version in error messages.
    /// </summary>
    private static string? DecodeBlob(byte[]? bytes, string side)
    {
        if (bytes is null) return null;
        var (encoding, offset) = DetectBomEncoding(bytes);
        if (encoding is not null) return encoding.GetString(bytes, offset, bytes.Length - offset);
        if (bytes.Take(Math.Min(bytes.Length, 8192)).Any(value => value == 0))
            throw new InvalidOperationException($"The {side} version is binary and cannot be resolved in the built-in text editor.");
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException exception) { throw new InvalidOperationException($"The {side} version is not valid UTF-8 and has no supported encoding marker.", exception); }
    }

    /// <summary>
    /// Follows the same decoding rules as DecodeBlob, and also returns the encoding for saving and
    /// a SHA-256 of the raw bytes. A missing file gives empty text, StrictUtf8 and a null hash,
    /// matching GetWorkingCopyHashAsync so that an absent file still passes the snapshot check.
    /// </summary>
    private static async Task<(string Content, Encoding Encoding, string Hash)> ReadWorkingCopyAsync(string fullPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(fullPath))
        {
            return (string.Empty, StrictUtf8, null!);
        }

        var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        var (encoding, offset) = DetectBomEncoding(bytes);
        if (encoding is not null)
        {
            return (encoding.GetString(bytes, offset, bytes.Length - offset), encoding, ComputeHash(bytes));
        }

        if (bytes.Take(Math.Min(bytes.Length, 8192)).Any(value => value == 0))
        {
            throw new InvalidOperationException("Binary files cannot be resolved in the built-in text editor.");
        }

        try
        {
            return (StrictUtf8.GetString(bytes), StrictUtf8, ComputeHash(bytes));
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidOperationException("The file is not valid UTF-8 and has no supported encoding marker.", exception);
        }
    }

    private static async Task<string?> GetWorkingCopyHashAsync(string fullPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(fullPath)) return null;
        return ComputeHash(await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false));
    }

    private static byte[] EncodeWithPreamble(string content, Encoding encoding)
    {
        var bytes = encoding.GetBytes(content);
        var preamble = encoding.GetPreamble();
        if (preamble.Length == 0) return bytes;
        return [.. preamble, .. bytes];
    }

    /// <summary>
    /// The snapshot and the recheck both hash through this method, so the ordinal comparison sees
    /// the same upper-case hex format on both sides.
    /// </summary>
    private static string ComputeHash(byte[] bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private static ConflictIndexEntry? FindEntry(IEnumerable<ConflictIndexEntry> entries, int stage)
    {
        return entries.FirstOrDefault(entry => entry.Stage == stage);
    }

    /// <summary>
    /// Only the first unsupported entry is reported. 120000 and 160000 are Git's modes for symbolic
    /// links and submodules.
    /// </summary>
    private static void EnsureSupportedEntries(IEnumerable<ConflictIndexEntry> entries)
    {
        var unsupported = entries.FirstOrDefault(entry => !SupportedRegularModes.Contains(entry.Mode, StringComparer.Ordinal));
        if (unsupported is not null)
        {
            var kind = unsupported.Mode switch
            {
                "120000" => "symbolic link",
                "160000" => "submodule",
                _ => $"mode {unsupported.Mode}"
            };
            throw new InvalidOperationException($"Conflicts involving a {kind} cannot be resolved in the built-in text editor.");
        }
    }

    /// <summary>
    /// Git's forward slashes are converted to the platform separator before resolving. A relative
    /// form that is ".." or starts with ".." plus a separator lies outside the root and is
    /// rejected; for example, "../x" from root /repo resolves to /x.
    /// </summary>
    private static string ResolveWorkingTreePath(string repositoryPath, string filePath)
    {
        var root = Path.GetFullPath(repositoryPath);
        var resolved = Path.GetFullPath(Path.Combine(root, filePath.Replace('/', Path.DirectorySeparatorChar)));
        var relative = Path.GetRelativePath(root, resolved);
        if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The conflict file is outside the repository.");
        }

        return resolved;
    }

    /// <summary>
    /// UTF-32 LE is tested before UTF-16 LE because its mark begins with the UTF-16 LE mark; in the
    /// opposite order, UTF-32 LE text would be read as UTF-16. The returned offset is the mark's
    /// length, so decoding skips it.
    /// </summary>
    private static (Encoding? Encoding, int Offset) DetectBomEncoding(byte[] bytes)
    {
        Encoding[] encodings =
        [
            new UTF32Encoding(bigEndian: false, byteOrderMark: true, throwOnInvalidCharacters: true),
            new UTF32Encoding(bigEndian: true, byteOrderMark: true, throwOnInvalidCharacters: true),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true),
            new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true),
            new UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true),
        ];
        foreach (var encoding in encodings)
        {
            var preamble = encoding.GetPreamble();
            if (bytes.AsSpan().StartsWith(preamble))
            {
                return (encoding, preamble.Length);
            }
        }

        return (null, 0);
    }

    /// <summary>
    /// Errors are swallowed so that cleanup inside catch and finally blocks cannot replace the
    /// exception being handled.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Leaving a generated merge/backup artifact is safer than masking the Git result.
        }
    }
}
