/*
 * Pairs one diff line's text with its kind and derives its prefix and its patch-text form.
 */
namespace AgentOfGitra.Models;

public sealed record DiffLine(
    string Content,
    DiffLineKind Kind)
{
    public string PrefixText => Kind switch
    {
        DiffLineKind.Added => "+",
        DiffLineKind.Removed => "-",
        DiffLineKind.NoNewline => "\\",
        _ => " "
    };

    /// <summary>
    /// A "no newline" marker ignores Content and always writes the fixed marker text.
    /// </summary>
    public string RawPatchLine => Kind switch
    {
        DiffLineKind.Added => "+" + Content,
        DiffLineKind.Removed => "-" + Content,
        DiffLineKind.NoNewline => "\\ No newline at end of file",
        _ => " " + Content
    };
}
