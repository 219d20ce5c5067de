namespace AgentOfGitra.Models;

/// <summary>
/// Terminal outcome of a merge.
/// </summary>
public enum MergeOutcome
{
    Completed,
    Conflicts,
    /// <summary>
    /// Stopped short of completion without conflicts; the caller then shows the paused panel.
    /// </summary>
    Paused
}
