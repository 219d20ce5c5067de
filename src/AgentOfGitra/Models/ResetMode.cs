/*
 * Selects the kind of reset that IResetService.ResetAsync performs.
 */
namespace AgentOfGitra.Models;

public enum ResetMode
{
    Soft,
    Mixed,
    Hard
}
