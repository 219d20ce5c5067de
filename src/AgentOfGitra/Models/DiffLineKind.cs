/*
 * Classifies each diff line as context, added, removed or a no-newline marker.
 */
namespace AgentOfGitra.Models;

public enum DiffLineKind
{
    Context,
    Added,
    Removed,
    NoNewline
}
