/*
 * Holds one unified-diff hunk (file header, hunk header, parsed lines, staged flag) and turns it
 * back into patch text. ToPatch writes the hunk unchanged. ToPartialPatch keeps only the chosen
 * added or removed lines, turns unchosen removals into context and drops unchosen additions. It
 * then recounts the hunk header so its counts match the kept lines. Line selection is refused when
 * the file header marks a new, deleted or renamed file or a mode change.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AgentOfGitra.Models;

public sealed record DiffHunk(
    string FileHeader,
    string HunkHeader,
    IReadOnlyList<DiffLine> Lines,
    bool IsStaged)
{
    /// <summary>
    /// The counts are optional, so a header like "@@ -5 +5 @@" still matches; only the starts and
    /// the trailing suffix are reused, because both counts are recomputed.
    /// </summary>
    private static readonly Regex HeaderPattern = new(
        @"^@@ -(?<oldStart>\d+)(?:,(?<oldCount>\d+))? \+(?<newStart>\d+)(?:,(?<newCount>\d+))? @@(?<suffix>.*)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// This is a plain substring search over the whole file header, so any of these markers
    /// anywhere in it turns selection off.
    /// </summary>
    public bool SupportsLineSelection =>
        !FileHeader.Contains("new file mode", StringComparison.Ordinal) &&
        !FileHeader.Contains("deleted file mode", StringComparison.Ordinal) &&
        !FileHeader.Contains("rename from", StringComparison.Ordinal) &&
        !FileHeader.Contains("rename to", StringComparison.Ordinal) &&
        !FileHeader.Contains("old mode", StringComparison.Ordinal) &&
        !FileHeader.Contains("new mode", StringComparison.Ordinal);

    public string ToPatch()
    {
        var builder = new StringBuilder();
        builder.Append(FileHeader).Append('\n');
        builder.Append(HunkHeader).Append('\n');
        foreach (var line in Lines)
            builder.Append(line.RawPatchLine).Append('\n');

        return builder.ToString();
    }

    public string ToPartialPatch(IReadOnlySet<int> selectedLineIndices)
    {
        ArgumentNullException.ThrowIfNull(selectedLineIndices);

        if (!SupportsLineSelection)
            throw new InvalidOperationException("Line staging is only available for regular text modifications.");

        var headerMatch = HeaderPattern.Match(HunkHeader);
        if (!headerMatch.Success)
            throw new InvalidOperationException("The diff hunk header is invalid.");

        // Out-of-range indices and indices of context or marker lines are filtered out here, so
        // the count comparison below rejects any request that contains them.
        var selectedChanges = selectedLineIndices
            .Where(index => index >= 0 && index < Lines.Count)
            .Where(index => Lines[index].Kind is DiffLineKind.Added or DiffLineKind.Removed)
            .ToHashSet();
        if (selectedChanges.Count == 0)
            throw new InvalidOperationException("Select at least one changed line.");
        if (selectedChanges.Count != selectedLineIndices.Count)
            throw new InvalidOperationException("Only added or removed lines can be selected.");

        var selectedLines = new List<DiffLine>();
        // Records whether the line just processed was kept, so that a following "no newline"
        // marker is kept only when the line it belongs to survives.
        var includesPreviousLine = false;
        for (var index = 0; index < Lines.Count; index++)
        {
            var line = Lines[index];
            switch (line.Kind)
            {
                case DiffLineKind.Context:
                    selectedLines.Add(line);
                    includesPreviousLine = true;
                    break;
                case DiffLineKind.Added when selectedChanges.Contains(index):
                    selectedLines.Add(line);
                    includesPreviousLine = true;
                    break;
                case DiffLineKind.Removed when selectedChanges.Contains(index):
                    selectedLines.Add(line);
                    includesPreviousLine = true;
                    break;
                // An unchosen removal stays in the file, so it must appear as context on both
                // sides.
                case DiffLineKind.Removed:
                    selectedLines.Add(new DiffLine(line.Content, DiffLineKind.Context));
                    includesPreviousLine = true;
                    break;
                // An unchosen addition never reaches the target, so it is left out completely.
                case DiffLineKind.Added:
                    includesPreviousLine = false;
                    break;
                case DiffLineKind.NoNewline when includesPreviousLine:
                    selectedLines.Add(line);
                    break;
            }
        }

        // Example: with header "@@ -10,3 +10,3 @@" and lines [context, -a, +b], choosing only
        // index 2 keeps context, a (now context) and +b. That gives an old count of 2 and a new
        // count of 3, so the header becomes "@@ -10,2 +10,3 @@".
        var oldCount = selectedLines.Count(line => line.Kind is DiffLineKind.Context or DiffLineKind.Removed);
        var newCount = selectedLines.Count(line => line.Kind is DiffLineKind.Context or DiffLineKind.Added);
        var oldStart = headerMatch.Groups["oldStart"].Value;
        var newStart = headerMatch.Groups["newStart"].Value;
        var suffix = headerMatch.Groups["suffix"].Value;
        // The starts and suffix are copied verbatim, and counts are always written explicitly,
        // even when the input header omitted them.
        var hunkHeader = $"@@ -{oldStart},{oldCount} +{newStart},{newCount} @@{suffix}";

        var builder = new StringBuilder();
        builder.Append(FileHeader).Append('\n');
        builder.Append(hunkHeader).Append('\n');
        foreach (var line in selectedLines)
            builder.Append(line.RawPatchLine).Append('\n');

        return builder.ToString();
    }
}
