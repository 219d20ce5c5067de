namespace AgentOfGitra.Services;

public sealed record WslDiscoveryResult(IReadOnlyList<string> Distributions, string? Warning);

/// <summary>Lists WSL distributions for the folder picker; a failure becomes a warning instead of an error.</summary>
public static class OptionalWslDiscovery
{
    public static async Task<WslDiscoveryResult> FindAsync(IWslService? wslService, CancellationToken cancellationToken)
    {
        if (wslService is null) return new([], null);
        try
        {
            return new(await wslService.GetDistributionsAsync(cancellationToken).ConfigureAwait(false), null);
        }
        catch (InvalidOperationException exception)
        {
            return new([], "WSL distributions are unavailable: " + exception.Message);
        }
    }
}
