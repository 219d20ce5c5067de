/*
 * A remote's name, its URL and an optional access profile identifier.
 */
namespace AgentOfGitra.Models;

public sealed record RemoteInfo(string Name, string Url, string? AccessProfileId);
