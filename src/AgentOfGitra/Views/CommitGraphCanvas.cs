/*
 * Renders one row of a commit graph as an Avalonia control. Each segment of the bound row view
 * model becomes a line between lane centers, and the commit becomes a filled circle centered
 * vertically in its lane. Color indices from the view model pick from a fixed palette and wrap
 * modulo its size. Changing the row triggers both a re-measure and a re-render.
 */
namespace AgentOfGitra.Views;

using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

using AgentOfGitra.ViewModels;

/// <summary>
/// Draws the commit graph - colored vertical lines and circles.
/// </summary>
public sealed class CommitGraphCanvas : Control
{
    public const double LaneWidth = 18;
    public const double RowHeight = 28;
    private const double NodeRadius = 4;
    private const double LineThickness = 1.5;

    private static readonly Color[] LaneColors =
    {
        Color.Parse("#E8854A"),   // Orange
        Color.Parse("#E8C83A"),   // Yellow
        Color.Parse("#4AC8E8"),   // Cyan
        Color.Parse("#4AE88C"),   // Green
        Color.Parse("#A84AE8"),   // Purple
        Color.Parse("#E84A8C"),   // Pink
        Color.Parse("#E84A4A"),   // Red
        Color.Parse("#4A8CE8"),   // Blue
    };

    /// <summary>
    /// Brushes and pens are built once, in palette order, so index i in either array matches
    /// LaneColors[i].
    /// </summary>
    private static readonly ImmutableSolidColorBrush[] LaneBrushes =
        LaneColors.Select(c => new ImmutableSolidColorBrush(c)).ToArray();

    private static readonly ImmutablePen[] LanePens =
        LaneBrushes.Select(b => new ImmutablePen(b, LineThickness)).ToArray();

    public static readonly StyledProperty<CommitGraphRowViewModel> RowProperty =
        AvaloniaProperty.Register<CommitGraphCanvas, CommitGraphRowViewModel>(nameof(Row));

    static CommitGraphCanvas()
    {
        AffectsRender<CommitGraphCanvas>(RowProperty);
        AffectsMeasure<CommitGraphCanvas>(RowProperty);
    }

    public CommitGraphRowViewModel Row
    {
        get => GetValue(RowProperty);
        set => SetValue(RowProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var row = Row;
        if (row is null) return;

        // Draw relationship segments
        foreach (var seg in row.Segments)
        {
            var pen = GetPen(seg.Color);
            // A lane index maps to that lane's horizontal center, e.g. lane 2 gives 2 * 18 + 9 =
            // 45. Y values are in row units, so 1 maps to 28.
            var p1 = new Point(seg.FromLane * LaneWidth + LaneWidth / 2, seg.FromY * RowHeight);
            var p2 = new Point(seg.ToLane * LaneWidth + LaneWidth / 2, seg.ToY * RowHeight);
            context.DrawLine(pen, p1, p2);
        }

        // Draw commit node
        var cx = row.Lane * LaneWidth + LaneWidth / 2;
        var cy = RowHeight / 2;
        var brush = GetBrush(row.Color);
        var nodePen = GetPen(row.Color);
        context.DrawEllipse(brush, nodePen, new Point(cx, cy), NodeRadius, NodeRadius);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var row = Row;
        // With no row bound, the width falls back to one lane, while the height is always one row.
        var width = row?.GraphWidth ?? LaneWidth;
        return new Size(width, RowHeight);
    }

    private static ImmutableSolidColorBrush GetBrush(int colorIndex)
        => LaneBrushes[colorIndex % LaneBrushes.Length];

    private static ImmutablePen GetPen(int colorIndex)
        => LanePens[colorIndex % LanePens.Length];
}
