/*
 * Holds one line pair of a side-by-side conflict comparison and derives its brushes from Choice,
 * IsActive and ConflictIndex. Setting Choice or IsActive raises change notifications for the brush
 * properties that depend on it.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentOfGitra.ViewModels;

/// <summary>左右行を同じスクロールで比較するための競合差分行。</summary>
public sealed partial class ConflictComparisonRow : ViewModelBase
{
    public string LeftNumber { get; init; } = string.Empty;
    public string RightNumber { get; init; } = string.Empty;
    public string LeftText { get; init; } = string.Empty;
    public string RightText { get; init; } = string.Empty;
    /// <summary>
    /// A value of -1 marks a row outside any conflict, and such a row stays transparent whatever
    /// Choice or IsActive hold.
    /// </summary>
    public int ConflictIndex { get; init; } = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LeftBackground))]
    [NotifyPropertyChangedFor(nameof(RightBackground))]
    private int _choice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LeftBackground))]
    [NotifyPropertyChangedFor(nameof(RightBackground))]
    [NotifyPropertyChangedFor(nameof(ActiveBorder))]
    private bool _isActive;

    public IBrush LeftBackground => Background(left: true);
    public IBrush RightBackground => Background(left: false);
    public IBrush ActiveBorder => IsActive && ConflictIndex >= 0 ? Brushes.Gold : Brushes.Transparent;

    private IBrush Background(bool left)
    {
        if (ConflictIndex < 0)
        {
            return Brushes.Transparent;
        }
        // Choice 1 selects the left side, 2 the right and 3 both; with Choice 2 only the right
        // uses the chosen color.
        var active = Choice == (left ? 1 : 2) || Choice == 3;
        return Brush.Parse(active ? "#236F52" : IsActive ? (left ? "#465D50" : "#3A4F6B") : (left ? "#293B36" : "#2D394C"));
    }
}
