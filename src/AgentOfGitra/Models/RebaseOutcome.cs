namespace AgentOfGitra.Models;

/// <summary>
/// Terminal outcome of a rebase.
/// </summary>
public enum RebaseOutcome
{
    Completed,
    Conflicts,
    /// <summary>
    /// Stopped short of completion without conflicts; the caller then shows the paused panel.
    /// </summary>
    Paused
}
