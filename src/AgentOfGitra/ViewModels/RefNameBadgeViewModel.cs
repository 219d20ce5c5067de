/*
 * Turns a RefName into badge text and three immutable brushes, all set once in the constructor and
 * exposed read-only. Tags get a "⑂ " prefix on their name, and other kinds show the name
 * unchanged. The ref kind, plus IsHead for local branches, picks the background, foreground and
 * border colors.
 */
using AgentOfGitra.Models;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AgentOfGitra.ViewModels;

public sealed class RefNameBadgeViewModel
{
    public string DisplayName { get; }
    public IBrush Background { get; }
    public IBrush Foreground { get; }
    public IBrush BorderBrush { get; }

    public RefNameBadgeViewModel(RefName refName)
    {
        DisplayName = refName.Kind == RefKind.Tag
            ? "⑂ " + refName.Name
            : refName.Name;

        (Background, Foreground, BorderBrush) = refName.Kind switch
        {
            RefKind.LocalBranch when refName.IsHead => (
                new ImmutableSolidColorBrush(Color.Parse("#1A9B9B")),
                new ImmutableSolidColorBrush(Colors.White),
                new ImmutableSolidColorBrush(Color.Parse("#1A9B9B"))),
            RefKind.LocalBranch => (
                new ImmutableSolidColorBrush(Color.Parse("#145E5E")),
                new ImmutableSolidColorBrush(Colors.White),
                new ImmutableSolidColorBrush(Color.Parse("#145E5E"))),
            RefKind.RemoteBranch => (
                new ImmutableSolidColorBrush(Colors.Transparent),
                new ImmutableSolidColorBrush(Color.Parse("#8D96A8")),
                new ImmutableSolidColorBrush(Color.Parse("#8D96A8"))),
            RefKind.Tag => (
                new ImmutableSolidColorBrush(Color.Parse("#3D3000")),
                new ImmutableSolidColorBrush(Color.Parse("#E8C83A")),
                new ImmutableSolidColorBrush(Color.Parse("#E8C83A"))),
            RefKind.Head => (
                new ImmutableSolidColorBrush(Color.Parse("#5C2800")),
                new ImmutableSolidColorBrush(Color.Parse("#FF8C00")),
                new ImmutableSolidColorBrush(Color.Parse("#FF8C00"))),
            _ => (
                new ImmutableSolidColorBrush(Color.Parse("#252A34")),
                new ImmutableSolidColorBrush(Color.Parse("#DCE2EE")),
                new ImmutableSolidColorBrush(Color.Parse("#252A34"))),
        };
    }
}
