/*
 * Splits git's unified diff text into hunks, each with the file header before it, its "@@" header
 * line, its typed body lines and the caller's staged flag. One pass over the lines keeps the
 * state: header lines gather from "diff --git" until the first "@@", then fileHeader is fixed for
 * that file. Hunk lines build up in a buffer that FlushHunk emits whenever a new file or hunk
 * begins, and once more at the end.
 */
using System;
using System.Collections.Generic;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public static class UnifiedDiffParser
{
    public static IReadOnlyList<DiffHunk> Parse(string diffOutput, bool isStaged)
    {
        if (string.IsNullOrEmpty(diffOutput))
        {
            return [];
        }

        // The split is on '\n' only. A trailing newline gives an empty last element, which is
        // ignored because body lines must be non-empty.
        var lines = diffOutput.Split('\n');
        var result = new List<DiffHunk>();
        var fileHeaderLines = new List<string>();
        string? fileHeader = null;
        string? hunkHeader = null;
        var hunkLines = new List<DiffLine>();

        void FlushHunk()
        {
            // Hunks with no body lines are not emitted, nor is anything seen before a hunk header.
            if (hunkHeader is null || fileHeader is null || hunkLines.Count == 0)
            {
                return;
            }

            // ToArray copies the buffer, so the Clear below does not empty the hunk just added.
            result.Add(new DiffHunk(
                fileHeader,
                hunkHeader,
                hunkLines.ToArray(),
                isStaged));
            hunkLines.Clear();
        }

        foreach (var line in lines)
        {
            if (line.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                // A new file ends the current hunk and resets both headers, so the next file's
                // hunks never carry the previous header.
                FlushHunk();
                hunkHeader = null;
                fileHeader = null;
                fileHeaderLines.Clear();
                fileHeaderLines.Add(line);
            }
            else if (line.StartsWith("@@ ", StringComparison.Ordinal))
            {
                FlushHunk();
                // The header is joined once per file, and later hunks of the same file reuse it.
                fileHeader ??= string.Join('\n', fileHeaderLines);
                hunkHeader = line;
            }
            else if (fileHeader is null)
            {
                // Lines between "diff --git" and the first "@@", such as the index, "---" and
                // "+++" lines, become part of the file header.
                fileHeaderLines.Add(line);
            }
            else if (hunkHeader is not null && line.Length > 0)
            {
                // The first character decides the kind, and anything else, including the leading
                // space, is context. The marker is stripped from the content, and a "\" line keeps
                // no content.
                var kind = line[0] switch
                {
                    '+' => DiffLineKind.Added,
                    '-' => DiffLineKind.Removed,
                    '\\' => DiffLineKind.NoNewline,
                    _ => DiffLineKind.Context
                };
                var content = kind == DiffLineKind.NoNewline ? string.Empty : line[1..];
                hunkLines.Add(new DiffLine(content, kind));
            }
        }

        FlushHunk();
        return result;
    }
}
