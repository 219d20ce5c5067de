/*
 * Pairs a reset mode with its display text; ToString returns only the text.
 */
using AgentOfGitra.Models;
namespace AgentOfGitra.ViewModels;
public sealed record ResetModeOption(ResetMode Mode, string Label) {
    public override string ToString() => Label;
}
