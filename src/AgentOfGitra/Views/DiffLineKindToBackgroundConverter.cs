/*
 * Maps a diff line's kind to a background brush for data binding. Added and Removed each get their
 * own shared brush. Any other kind, and any value that is not a DiffLineKind (null included),
 * yields null so no background is set.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using AgentOfGitra.Models;

namespace AgentOfGitra.Views;

public sealed class DiffLineKindToBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Shared instance, so bindings can reference the converter statically instead of creating one
    /// each.
    /// </summary>
    public static readonly DiffLineKindToBackgroundConverter Instance = new();

    private static readonly IBrush AddedBrush = new SolidColorBrush(Color.Parse("#152A15"));
    private static readonly IBrush RemovedBrush = new SolidColorBrush(Color.Parse("#2A1515"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DiffLineKind kind
            ? kind switch
            {
                DiffLineKind.Added   => AddedBrush,
                DiffLineKind.Removed => RemovedBrush,
                _                    => null,
            }
            : null;

    /// <summary>
    /// One-way only: a brush cannot be turned back into a line kind.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
