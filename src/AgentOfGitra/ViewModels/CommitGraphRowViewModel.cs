/*
 * Wraps one commit graph row for display, passing commit and lane values straight through from the
 * underlying row. The constructor formats the author date once into short and long local-time
 * strings and builds one badge view model per ref name, so both stay fixed for the row's lifetime.
 */
using AgentOfGitra.Models;
using AgentOfGitra.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// グラフ付きコミットビューモデル。
/// </summary>
public sealed class CommitGraphRowViewModel : ViewModelBase
{
    private readonly CommitGraphRow _row;

    public CommitGraphRow Row => _row;
    public string Hash => _row.Commit.Hash;
    public string ShortHash => _row.Commit.ShortHash;
    public string Subject => _row.Commit.Subject;
    public string Body => _row.Commit.Body;
    public string AuthorName => _row.Commit.AuthorName;
    public IReadOnlyList<string> ParentHashes => _row.Commit.ParentHashes;
    public string AuthorDateShort { get; }
    public string AuthorDateLong { get; }
    public int Lane => _row.Lane;
    public int Color => _row.Color;
    public int LaneCount => _row.LaneCount;
    public IReadOnlyList<GraphSegment> Segments => _row.Segments;
    /// <summary>
    /// At least one lane width is reserved, so a row reporting zero lanes still gets one LaneWidth;
    /// three lanes give three LaneWidths.
    /// </summary>
    public double GraphWidth => Math.Max(1, _row.LaneCount) * CommitGraphCanvas.LaneWidth;
    public IReadOnlyList<RefNameBadgeViewModel> RefNameBadges { get; }

    public CommitGraphRowViewModel(CommitGraphRow row)
    {
        _row = row;
        // Parsed dates are shown in local time; text that fails to parse appears unchanged in both
        // strings.
        if (DateTimeOffset.TryParse(row.Commit.AuthorDate, out var parsed))
        {
            var local = parsed.LocalDateTime;
            // 一覧は ISO 風の短い形式、ツールチップはドット区切り
            AuthorDateShort = local.ToString("yyyy-MM-dd HH:mm");
            AuthorDateLong = local.ToString("yyyy.MM.dd, HH:mm:ss");
        }
        else
        {
            AuthorDateShort = row.Commit.AuthorDate;
            AuthorDateLong = row.Commit.AuthorDate;
        }
        RefNameBadges = row.Commit.RefNames.Select(r => new RefNameBadgeViewModel(r)).ToList();
    }
}
