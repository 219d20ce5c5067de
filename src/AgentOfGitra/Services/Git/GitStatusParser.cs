/*
 * Turns NUL-separated porcelain v2 status output into a repository summary and a list of changed
 * files. Parse reads the branch, upstream and ahead/behind header records. It then reuses
 * ParseChangedFiles on the same output and builds a summary text such as "3 changed files, 1
 * conflicted". Each entry's path is everything after a fixed number of space-separated fields.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Reads the output of <c>git status --porcelain=v2 --branch --untracked-files=all -z</c>.
/// </summary>
public static class GitStatusParser
{
    public static RepositoryStatus Parse(string output)
    {
        string branch = string.Empty, upstream = string.Empty;
        int ahead = 0, behind = 0;
        foreach (var record in output.Split('\0'))
        {
            // The slice offsets equal the prefix lengths: "# branch.head " is 14 characters, "#
            // branch.upstream " is 18 and "# branch.ab " is 12.
            if (record.StartsWith("# branch.head ", StringComparison.Ordinal)) branch = record[14..];
            else if (record.StartsWith("# branch.upstream ", StringComparison.Ordinal)) upstream = record[18..];
            else if (record.StartsWith("# branch.ab ", StringComparison.Ordinal))
            {
                // The record reads like "+2 -1", giving ahead 2 and behind 1. Git writes it only
                // when there is an upstream, so otherwise both counts stay 0.
                var counts = record[12..].Split(' ');
                ahead = int.Parse(counts[0].TrimStart('+'));
                behind = int.Parse(counts[1].TrimStart('-'));
            }
        }
        var files = ParseChangedFiles(output);
        var conflicts = files.Count(file => file.IsConflict);
        var summary = files.Count == 0
            ? "Working tree clean"
            : $"{files.Count} changed file{(files.Count == 1 ? "" : "s")}" + (conflicts > 0 ? $", {conflicts} conflicted" : "");
        return new RepositoryStatus(branch, upstream, ahead, behind, files.Count, conflicts > 0, summary);
    }

    public static IReadOnlyList<ChangedFile> ParseChangedFiles(string output)
    {
        var files = new List<ChangedFile>();
        var records = output.Split('\0');
        for (var i = 0; i < records.Length; i++)
        {
            var record = records[i];
            if (record.Length < 2) continue;
            switch (record[0])
            {
                case '1':
                    files.Add(new ChangedFile(Field(record, 8), Status(record), false, false));
                    break;
                case '2':
                    files.Add(new ChangedFile(Field(record, 9), Status(record), false, false));
                    i++; // the original path follows as its own record
                    break;
                case 'u':
                    files.Add(new ChangedFile(Field(record, 10), Status(record), false, true));
                    break;
                case '?':
                    // An untracked record is "? path", so the path starts at index 2.
                    files.Add(new ChangedFile(record[2..], FileStatus.Untracked, true, false));
                    break;
            }
        }
        return files;
    }

    /// <summary>
    /// Characters 2 and 3 are the XY codes: the index status and the worktree status.
    /// </summary>
    private static FileStatus Status(string record) => new(record[2], record[3]);

    /// <summary>The path is the last field and may itself contain spaces.</summary>
    private static string Field(string record, int index)
    {
        var position = 0;
        // Each step moves past the next space. With index 8 the result is everything after the
        // eighth space, which keeps any spaces inside the path.
        for (var i = 0; i < index; i++) position = record.IndexOf(' ', position) + 1;
        return record[position..];
    }
}
