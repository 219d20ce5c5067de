namespace AgentOfGitra.Services;

/// <summary>Creates the deterministic content Gitra atomically publishes as a temporary Git user excludes file.</summary>
public static class GlobalIgnoreRules
{
    /// <remarks>
    /// A final newline is inserted only before a nonempty Gitra rule block that follows unterminated existing
    /// data. Empty inputs are concatenated directly, preserving the file that the user or Git currently sees.
    /// </remarks>
    public static string Combine(string existingRules, string gitraRules)
    {
        ArgumentNullException.ThrowIfNull(existingRules);
        ArgumentNullException.ThrowIfNull(gitraRules);
        if (existingRules.Contains('\0') || gitraRules.Contains('\0'))
            throw new ArgumentException("Ignore rules cannot contain NUL characters.");
        if (existingRules.Length == 0) return gitraRules;
        if (gitraRules.Length == 0) return existingRules;
        // Example: ("a", "b") and ("a\n", "b") both give "a\nb". A "\r\n" ending counts as
        // terminated.
        return existingRules.EndsWith('\n') ? existingRules + gitraRules : existingRules + "\n" + gitraRules;
    }
}
