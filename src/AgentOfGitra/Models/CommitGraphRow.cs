/*
 * Places one commit on a graph lane, with colour, lane count and segments.
 */
using System.Collections.Generic;

namespace AgentOfGitra.Models;

public sealed record CommitGraphRow(
    CommitInfo Commit,
    int Lane,
    int Color,
    int LaneCount,
    IReadOnlyList<GraphSegment> Segments);
