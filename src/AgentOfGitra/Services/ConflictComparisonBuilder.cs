/*
 * Lays two texts side by side as rows for a conflict view, and tags each row with the conflict
 * block its lines came from. MapBlocks first maps each side's lines to blocks parsed from the
 * working copy. Build then walks both line arrays together: equal lines share a row, and
 * FindAnchor is used to pair off each run of differing lines. The local AddAlignedRow writes the
 * rows and splits any pair that spans two blocks.
 */
using AgentOfGitra.Models;
using AgentOfGitra.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentOfGitra.Services;

public static class ConflictComparisonBuilder
{
    public static IReadOnlyList<ConflictComparisonRow> Build(string left, string right, string workingCopy)
    {
        var leftLines = SplitLines(left);
        var rightLines = SplitLines(right);
        var workLines = workingCopy.Split('\n');
        var conflicts = ConflictBlock.Parse(workLines);
        var leftBlocks = MapBlocks(leftLines, workLines, conflicts, left: true);
        var rightBlocks = MapBlocks(rightLines, workLines, conflicts, left: false);
        var rows = new List<ConflictComparisonRow>();
        int leftIndex = 0;
        int rightIndex = 0;

        while (leftIndex < leftLines.Length || rightIndex < rightLines.Length)
        {
            if (leftIndex < leftLines.Length && rightIndex < rightLines.Length && leftLines[leftIndex] == rightLines[rightIndex])
            {
                AddAlignedRow(leftIndex++, rightIndex++);
                continue;
            }

            // The current lines differ here, so any anchor lies ahead and the inner loop always
            // advances. With no anchor (-1), both gaps run to the end. Example: indices (4, 4)
            // with anchor (6, 5) give rows (4, 4) and (5, blank), then the outer loop pairs 6 with
            // 5.
            var (nextLeft, nextRight) = FindAnchor(leftLines, rightLines, leftIndex, rightIndex);
            int boundaryLeft = nextLeft < 0 ? leftLines.Length : nextLeft;
            int boundaryRight = nextRight < 0 ? rightLines.Length : nextRight;

            while (leftIndex < boundaryLeft || rightIndex < boundaryRight)
            {
                int current = leftIndex < boundaryLeft ? leftIndex++ : -1;
                int incoming = rightIndex < boundaryRight ? rightIndex++ : -1;
                AddAlignedRow(current, incoming);
            }
        }

        return rows;

        // An index of -1 means a blank cell. A pair drawn from two different blocks becomes two
        // one-sided rows, lower block first, so no row spans two conflicts. Blocks 0 and 1 give
        // (left, blank) and then (blank, right).
        void AddAlignedRow(int leftIndex, int rightIndex)
        {
            int leftConflict = leftIndex < 0 ? -1 : leftBlocks[leftIndex];
            int rightConflict = rightIndex < 0 ? -1 : rightBlocks[rightIndex];
            if (leftConflict >= 0 && rightConflict >= 0 && leftConflict != rightConflict)
            {
                if (leftConflict < rightConflict)
                {
                    AddAlignedRow(leftIndex, -1);
                    AddAlignedRow(-1, rightIndex);
                }
                else
                {
                    AddAlignedRow(-1, rightIndex);
                    AddAlignedRow(leftIndex, -1);
                }

                return;
            }

            rows.Add(new ConflictComparisonRow
            {
                LeftNumber = leftIndex < 0 ? "" : (leftIndex + 1).ToString(),
                RightNumber = rightIndex < 0 ? "" : (rightIndex + 1).ToString(),
                LeftText = leftIndex < 0 ? "" : leftLines[leftIndex],
                RightText = rightIndex < 0 ? "" : rightLines[rightIndex],
                ConflictIndex = leftConflict >= 0 ? leftConflict : rightConflict
            });
        }
    }

    /// <summary>
    /// "a\r\nb\n" gives ["a", "b"], and empty text gives no lines rather than one empty line.
    /// </summary>
    private static string[] SplitLines(string text)
    {
        if (text.Length == 0)
        {
            return [];
        }

        var lines = text.Split('\n');
        if (lines[^1].Length == 0)
        {
            lines = lines[..^1];
        }

        return lines.Select(line => line.TrimEnd('\r')).ToArray();
    }

    /// <summary>
    /// Marks each line of side with the index of the block whose left part (MarkerStart+1 to
    /// BaseMarker, or to Separator when BaseMarker has no value) or right part (Separator+1 to
    /// MarkerEnd) appears there as a contiguous run. All other lines stay -1.
    /// </summary>
    private static int[] MapBlocks(
        string[] side,
        string[] work,
        IReadOnlyList<ConflictBlock> blocks,
        bool left)
    {
        var result = Enumerable.Repeat(-1, side.Length).ToArray();
        int search = 0;
        for (int blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
        {
            var block = blocks[blockIndex];
            int start = left ? block.MarkerStart + 1 : block.Separator + 1;
            int end = left ? block.BaseMarker ?? block.Separator : block.MarkerEnd;
            var part = work[start..end].Select(line => line.TrimEnd('\r')).ToArray();
            if (part.Length == 0)
            {
                continue;
            }

            // Searching from just after the previous match keeps the blocks in order and
            // non-overlapping. A block that is not found leaves its lines at -1.
            for (int i = search; i + part.Length <= side.Length; i++)
            {
                if (side.AsSpan(i, part.Length).SequenceEqual(part))
                {
                    for (int j = 0; j < part.Length; j++)
                    {
                        result[i + j] = blockIndex;
                    }

                    search = i + part.Length;
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Picks the pair of equal lines with the smallest sum of offsets from the two starts. For
    /// example, starts 10 and 20 with left[12] equal to right[21] give a distance of 3. The result
    /// (-1, -1) means no shared line remains.
    /// </summary>
    private static (int Left, int Right) FindAnchor(string[] left, string[] right, int leftStart, int rightStart)
    {
        const int windowSize = 256;
        var positions = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = rightStart; i < Math.Min(right.Length, rightStart + windowSize); i++)
        {
            positions.TryAdd(right[i], i);
        }

        int bestLeft = -1;
        int bestRight = -1;
        int bestDistance = int.MaxValue;
        for (int i = leftStart; i < Math.Min(left.Length, leftStart + windowSize); i++)
        {
            if (!positions.TryGetValue(left[i], out int rightPosition))
            {
                continue;
            }

            int distance = (i - leftStart) + (rightPosition - rightStart);
            if (distance < bestDistance)
            {
                bestLeft = i;
                bestRight = rightPosition;
                bestDistance = distance;
            }
        }

        if (bestLeft >= 0)
        {
            return (bestLeft, bestRight);
        }

        // This is reached only when the first 256 lines of each side share nothing, so the whole
        // remainder is scanned, stopping at distance 0.
        positions.Clear();
        for (int i = rightStart; i < right.Length; i++)
        {
            positions.TryAdd(right[i], i);
        }

        for (int i = leftStart; i < left.Length; i++)
        {
            if (!positions.TryGetValue(left[i], out int rightPosition))
            {
                continue;
            }

            int distance = (i - leftStart) + (rightPosition - rightStart);
            if (distance < bestDistance)
            {
                bestLeft = i;
                bestRight = rightPosition;
                bestDistance = distance;
                if (bestDistance == 0)
                {
                    break;
                }
            }
        }

        return (bestLeft, bestRight);
    }
}
