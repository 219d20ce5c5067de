/*
 * Finds conflict marker blocks in a file's lines and rebuilds the lines with one or both sides
 * kept. Analyze walks the lines once, keeping the open block's start, optional base marker and
 * separator in nullable locals. It emits a block when a closer of matching length arrives and
 * flags any stray, repeated or mismatched marker. The Accept methods slice around a block's
 * indices and drop its marker lines, so the returned array is shorter and other blocks from the
 * same scan no longer line up with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentOfGitra.Models;

public sealed record ConflictBlock(
    int MarkerStart,
    int? BaseMarker,
    int Separator,
    int MarkerEnd,
    int MarkerLength)
{
    /// <summary>
    /// For example, ["&lt;&lt;&lt;&lt;&lt;&lt;&lt;
    /// a","x","=======","y","&gt;&gt;&gt;&gt;&gt;&gt;&gt; b"] yields one block (0, null, 2, 4, 7)
    /// and no malformed flag.
    /// </summary>
    public static ConflictParseResult Analyze(string[] lines)
    {
        var blocks = new List<ConflictBlock>();
        int? start = null, baseMarker = null, separator = null;
        var markerLength = 0;
        var malformed = false;

        for (var i = 0; i < lines.Length; i++)
        {
            // Stripping a trailing '\r' lets lines split from CRLF text still match, above all the
            // all-'=' separator test.
            var line = lines[i].TrimEnd('\r');
            var leftCount = CountMarkerPrefix(line, '<');
            var pipeCount = CountMarkerPrefix(line, '|');
            var rightCount = CountMarkerPrefix(line, '>');
            var equalCount = SeparatorLength(line);

            // Outside a block, only an opener starts one; a lone closer is flagged, and a stray
            // separator or base line is ignored.
            if (start is null)
            {
                if (leftCount >= 7)
                {
                    start = i;
                    // The opener's run length fixes the length every later marker in this block
                    // must equal, so an 8-char opener needs an 8-char separator.
                    markerLength = leftCount;
                }
                else if (rightCount >= 7)
                    malformed = true;
                continue;
            }

            // A nested opener, or a closer before the separator, is flagged but does not reset
            // state, so the current block can still close later.
            if (leftCount >= 7 || (rightCount >= 7 && separator is null))
            {
                malformed = true;
                continue;
            }

            if (separator is null && pipeCount >= 7)
            {
                if (baseMarker is not null || pipeCount != markerLength)
                    malformed = true;
                else
                    baseMarker = i;
                continue;
            }

            if (separator is not null && pipeCount >= 7)
            {
                malformed = true;
                continue;
            }

            if (equalCount >= 7)
            {
                if (separator is not null || equalCount != markerLength)
                    malformed = true;
                else
                    separator = i;
                continue;
            }

            // A closer of the wrong length is flagged but leaves the block open for a later
            // matching closer.
            if (rightCount >= 7)
            {
                if (separator is null || rightCount != markerLength)
                    malformed = true;
                else
                {
                    blocks.Add(new ConflictBlock(
                        start.Value,
                        baseMarker,
                        separator.Value,
                        i,
                        markerLength));
                    start = null;
                    baseMarker = null;
                    separator = null;
                    markerLength = 0;
                }
            }
        }

        // An unterminated block at the end is flagged and left out of Blocks.
        if (start is not null)
            malformed = true;
        return new ConflictParseResult(blocks, malformed);
    }

    /// <summary>
    /// Returns every well-formed marker block.
    /// </summary>
    public static IReadOnlyList<ConflictBlock> Parse(string[] lines) => Analyze(lines).Blocks;

    /// <summary>
    /// Ranges are end-exclusive; for block (0, null, 2, 4) this keeps lines[1..2], giving ["x"].
    /// </summary>
    public static string[] AcceptOurs(string[] lines, ConflictBlock block)
    {
        var oursEnd = block.BaseMarker ?? block.Separator;
        return [.. lines[..block.MarkerStart], .. lines[(block.MarkerStart + 1)..oursEnd], .. lines[(block.MarkerEnd + 1)..]];
    }

    public static string[] AcceptTheirs(string[] lines, ConflictBlock block)
    {
        // The base section (diff3 "|||||||" to separator) is dropped alongside ours.
        return [.. lines[..block.MarkerStart], .. lines[(block.Separator + 1)..block.MarkerEnd], .. lines[(block.MarkerEnd + 1)..]];
    }

    // <<<<<<< ours / ||||||| base (diff3) / ======= / >>>>>>> theirs.
    public static string[] AcceptBoth(string[] lines, ConflictBlock block)
    {
        // Ours comes before theirs and the base section is dropped; the example block gives ["x",
        // "y"].
        var resolved = new List<string>();
        resolved.AddRange(lines[..block.MarkerStart]);
        resolved.AddRange(lines[(block.MarkerStart + 1)..(block.BaseMarker ?? block.Separator)]);
        resolved.AddRange(lines[(block.Separator + 1)..block.MarkerEnd]);
        resolved.AddRange(lines[(block.MarkerEnd + 1)..]);
        return [.. resolved];
    }

    /// <summary>
    /// Only the leading run counts, so text after a marker, such as a branch name, is allowed.
    /// </summary>
    private static int CountMarkerPrefix(string line, char marker)
    {
        var count = 0;
        while (count < line.Length && line[count] == marker)
            count++;
        return count;
    }

    /// <summary>
    /// Unlike the other markers, the separator line must be entirely '=', so "======= x" scores 0.
    /// </summary>
    private static int SeparatorLength(string line) =>
        line.Length >= 7 && line.All(c => c == '=') ? line.Length : 0;
}

/// <summary>
/// Blocks holds the completed blocks even when the malformed flag is set.
/// </summary>
public sealed record ConflictParseResult(
    IReadOnlyList<ConflictBlock> Blocks,
    bool HasMalformedMarkers);
