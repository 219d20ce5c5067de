/*
 * Pairs a parent commit's full hash with a shorter form for display.
 */
namespace AgentOfGitra.ViewModels;

public sealed record ParentHashViewModel(string FullHash, string ShortHash);
