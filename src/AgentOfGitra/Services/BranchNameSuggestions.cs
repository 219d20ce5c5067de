/*
 * Suggests at most eight distinct existing names that contain the typed text, ignoring case, and
 * leaves out a name exactly equal to the input. Prefix matches come first, and each group is
 * sorted alphabetically, so for "fe" the name "feature" comes before "bugfix-fe".
 */
namespace AgentOfGitra.Services;

public static class BranchNameSuggestions
{
    private const int MaxSuggestions = 8;

    /// <summary>Existing names that start with the input come first, then names that contain it.</summary>
    public static IReadOnlyList<string> Find(IEnumerable<string> names, string input)
    {
        input = input?.Trim() ?? string.Empty;
        if (input.Length == 0) return [];
        return names.Distinct(StringComparer.Ordinal)
            .Where(name => name.Contains(input, StringComparison.OrdinalIgnoreCase) && !string.Equals(name, input, StringComparison.Ordinal))
            .OrderBy(name => name.StartsWith(input, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxSuggestions)
            .ToArray();
    }
}
