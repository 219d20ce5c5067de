/*
 * Records one git invocation and derives the text shown for it: the repository folder name, a
 * quoted command line, the outcome, the duration, the local start time and the first error line.
 */
using System.IO;

namespace AgentOfGitra.Models;

public sealed record GitCommandLogEntry(
    DateTimeOffset StartedAt,
    string RepositoryPath,
    IReadOnlyList<string> Arguments,
    int? ExitCode,
    TimeSpan Duration,
    string StandardError,
    bool WasCanceled)
{
    public string RepositoryName => new DirectoryInfo(RepositoryPath).Name;

    public string CommandText => "git " + string.Join(" ", Arguments.Select(FormatArgument));

    /// <summary>
    /// Cancellation takes precedence over the exit code; any other nonzero or missing code shows as
    /// "Exit" followed by its value.
    /// </summary>
    public string StatusText => WasCanceled ? "Canceled" : ExitCode == 0 ? "OK" : $"Exit {ExitCode}";

    /// <summary>
    /// For example, 2.34 s shows as "2.3s", while 0.457 s shows as "457ms".
    /// </summary>
    public string DurationText => Duration.TotalSeconds >= 1
        ? $"{Duration.TotalSeconds:0.0}s"
        : $"{Duration.TotalMilliseconds:0}ms";

    public string StartedAtText => StartedAt.ToLocalTime().ToString("HH:mm:ss");

    public string ErrorSummary
    {
        get
        {
            if (string.IsNullOrWhiteSpace(StandardError))
                return string.Empty;

            // After trimming, this takes the first non-blank line of the error output.
            var firstLine = StandardError.Trim().Split(
                '\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0];
            return firstLine;
        }
    }

    /// <summary>
    /// Arguments that contain whitespace are wrapped in quotes so the displayed command keeps their
    /// boundaries.
    /// </summary>
    private static string FormatArgument(string argument) =>
        argument.Any(char.IsWhiteSpace) ? $"\"{argument}\"" : argument;
}
