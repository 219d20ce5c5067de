namespace AgentOfGitra.Services;

/// <summary>
/// Priority of a scheduled Git command.
/// </summary>
public enum GitCommandPriority
{
    /// <summary>
    /// Repository entry and final safety checks.
    /// </summary>
    Foreground,

    /// <summary>
    /// Cheap local UI status whose output is consumed immediately.
    /// </summary>
    Visible,

    /// <summary>
    /// Rechecks that do not block local work.
    /// </summary>
    Background
}
