/*
 * Computes a lane layout for drawing a commit graph by walking commits in list order and tracking,
 * per lane, the hash that lane is waiting for. A commit takes the lane already expecting its hash,
 * or else the first free lane, then hands that lane to its first parent and opens or reuses lanes
 * for further parents. Each row gets segments in row-relative coordinates, with Y 0 at the top,
 * 0.5 at the commit and 1 at the bottom. After each row, occupied lanes are compacted leftward,
 * lower-half segments are redirected to the new positions, and colors move with their lanes.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public static class CommitGraphLayout
{
    public static IReadOnlyList<CommitGraphRow> Compute(IReadOnlyList<CommitInfo> commits)
    {
        var rows = new List<CommitGraphRow>(commits.Count);
        // lanes[i] holds the hash lane i will reach next, or null when free; laneColors maps lane
        // index to a color number handed out in sequence by nextColor.
        List<string?> lanes = new();
        Dictionary<int, int> laneColors = new();
        int nextColor = 0;

        foreach (CommitInfo commit in commits)
        {
            int column = IndexOf(lanes, commit.Hash);
            if (column < 0)
            {
                column = FindFirstFree(lanes);
                // A commit no lane expected gets a fresh color.
                laneColors[column] = nextColor++;
            }

            int color = laneColors[column];
            var segments = new List<GraphSegment>();
            for (int lane = 0; lane < lanes.Count; lane++)
            {
                if (lanes[lane] is null) continue;
                int laneColor = laneColors.GetValueOrDefault(lane);
                // Top half: every lane waiting for this commit bends into its column, and all
                // other occupied lanes pass straight down.
                if (lanes[lane] == commit.Hash)
                    segments.Add(new GraphSegment(lane, 0, column, 0.5f, laneColor));
                else
                    segments.Add(new GraphSegment(lane, 0, lane, 0.5f, laneColor));
            }

            var next = lanes.ToList();
            int outgoingColumn = -1;
            if (commit.ParentHashes.Count > 0)
            {
                string first = commit.ParentHashes[0];
                int existing = IndexOf(lanes, first);
                // If the first parent is already awaited elsewhere, the line joins that lane and
                // this lane is freed. For example, a commit in column 2 whose parent is expected
                // in column 0 draws to 0, and lane 2 becomes null.
                if (existing >= 0 && existing != column)
                {
                    outgoingColumn = existing;
                    next[column] = null;
                }
                else
                {
                    outgoingColumn = column;
                    next[column] = first;
                }
                segments.Add(new GraphSegment(column, 0.5f, outgoingColumn, 1, color));
            }
            else
            {
                next[column] = null;
            }

            for (int parent = 1; parent < commit.ParentHashes.Count; parent++)
            {
                string parentHash = commit.ParentHashes[parent];
                // Further parents are looked up in next, which already holds the first parent, so
                // a parent shared with another lane reuses it; otherwise a free lane and a new
                // color are claimed.
                int existing = IndexOf(next, parentHash);
                int target;
                if (existing >= 0) target = existing;
                else
                {
                    target = FindFirstFree(next);
                    next[target] = parentHash;
                    laneColors[target] = nextColor++;
                }
                int parentColor = laneColors.GetValueOrDefault(target);
                segments.Add(new GraphSegment(column, 0.5f, target, 1, parentColor));
            }

            // preserve survivors with stable direct connections
            for (int lane = 0; lane < next.Count; lane++)
            {
                // Only lanes other than the commit's that hold the same hash before and after this
                // row get a straight lower half.
                if (lane == column || next[lane] is null || lane >= lanes.Count || lanes[lane] != next[lane]) continue;
                segments.Add(new GraphSegment(lane, 0.5f, lane, 1, laneColors.GetValueOrDefault(lane)));
            }

            // Width is taken before compaction so every segment drawn in this row fits; for
            // example, column 3 with only lanes 0 and 1 occupied gives 4.
            int laneCount = column + 1;
            for (int lane = 0; lane < next.Count; lane++)
                if (next[lane] is not null) laneCount = Math.Max(laneCount, lane + 1);

            ApplyCompaction(next, segments, laneColors);
            lanes = next;
            TrimTrailing(lanes);
            rows.Add(new CommitGraphRow(commit, column, color, laneCount, OptimizeSegments(segments)));
        }

        return rows;
    }

    private static void ApplyCompaction(List<string?> lanes, List<GraphSegment> segments, Dictionary<int, int> laneColors)
    {
        // For lanes [a, null, b], remap is [0, -1, 1], so b's lower-half segment ending at lane 2
        // ends at lane 1; if no occupied lane moves, nothing changes.
        int[] remap = new int[lanes.Count];
        int nextLane = 0;
        for (int lane = 0; lane < lanes.Count; lane++) remap[lane] = lanes[lane] is null ? -1 : nextLane++;
        bool changed = false;
        for (int lane = 0; lane < lanes.Count; lane++) if (lanes[lane] is not null && remap[lane] != lane) { changed = true; break; }
        if (!changed) return;

        for (int i = 0; i < segments.Count; i++) {
            GraphSegment segment = segments[i];
            // Segments starting at the top keep their lanes, so the upper half still meets the
            // previous row's lanes.
            if (segment.FromY < 0.5f) continue; // keep the current row visually stable
            int mapped = remap[segment.ToLane];
            if (mapped != segment.ToLane) segments[i] = segment with { ToLane = mapped };
        }
        var movedColors = new Dictionary<int, int>();
        // Colors are re-keyed to the compacted positions and freed lanes lose their entry; lookups
        // for lanes without an entry use GetValueOrDefault and yield 0.
        for (int lane = 0; lane < lanes.Count; lane++) if (lanes[lane] is not null) movedColors[remap[lane]] = laneColors[lane];
        laneColors.Clear();
        foreach (var (lane, color) in movedColors) laneColors[lane] = color;
        var compacted = lanes.Where(h => h is not null).ToList();
        lanes.Clear(); lanes.AddRange(compacted);
    }

    /// <summary>
    /// A top stub (0 to 0.5) and a bottom stub (0.5 to 1) on the same lane and color become one
    /// full-height segment. Top stubs that stay unmatched are appended after the other segments.
    /// </summary>
    private static IReadOnlyList<GraphSegment> OptimizeSegments(List<GraphSegment> segments) {
        // Merge adjacent identical vertical stubs without changing the row's lane allocation or bounds.
        var topEnds = segments.Where(static s => s is not null && s.FromY == 0 && s.ToY == 0.5f && s.FromLane == s.ToLane)
            .ToDictionary(static s => (s.FromLane, s.Color));
        var optimized = new List<GraphSegment>();
        var consumed = new HashSet<(int lane, int color)>();
        foreach (var segment in segments) {
            if (segment is not null && segment.FromY == 0.5f && segment.ToY == 1 && segment.FromLane == segment.ToLane && topEnds.ContainsKey((segment.FromLane, segment.Color))) {
                optimized.Add(new GraphSegment(segment.FromLane, 0, segment.ToLane, 1, segment.Color));
                consumed.Add((segment.FromLane, segment.Color));
            } else if (segment is null || segment.FromY != 0 || segment.ToY != 0.5f || segment.FromLane != segment.ToLane) optimized.Add(segment);
        }
        foreach (var segment in topEnds.Values) if (!consumed.Contains((segment.FromLane, segment.Color))) optimized.Add(segment);
        return optimized;
    }

    private static int IndexOf(List<string?> lanes, string hash)
    {
        for (int i = 0; i < lanes.Count; i++) if (lanes[i] == hash) return i;
        return -1;
    }

    /// <summary>
    /// When no slot is free the list grows by one, so the returned index can always be assigned.
    /// </summary>
    private static int FindFirstFree(List<string?> lanes)
    {
        for (int i = 0; i < lanes.Count; i++) if (lanes[i] is null) return i;
        lanes.Add(null);
        return lanes.Count - 1;
    }

    /// <summary>
    /// ApplyCompaction returns early when no occupied lane moves, which can leave trailing nulls;
    /// trimming them keeps the lane list from growing.
    /// </summary>
    private static void TrimTrailing(List<string?> lanes)
    {
        while (lanes.Count > 0 && lanes[^1] is null) lanes.RemoveAt(lanes.Count - 1);
    }
}
