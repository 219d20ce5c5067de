/*
 * Exposes a commit's fields for binding; the short author date is recomputed in local time on
 * every read and falls back to the raw date text when parsing fails.
 */
using AgentOfGitra.Models;
using System;

namespace AgentOfGitra.ViewModels;

public sealed class CommitViewModel : ViewModelBase
{
    public CommitInfo Model { get; }

    public string Hash => Model.Hash;
    public string ShortHash => Model.ShortHash;
    public string Subject => Model.Subject;
    public string AuthorName => Model.AuthorName;
    public string AuthorDateShort
    {
        get
        {
            if (!DateTimeOffset.TryParse(Model.AuthorDate, out var date))
            {
                return Model.AuthorDate;
            }
            return date.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        }
    }

    public CommitViewModel(CommitInfo model)
    {
        Model = model;
    }
}
