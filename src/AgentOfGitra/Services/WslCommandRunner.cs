/*
 * Starts wsl.exe with the given arguments and returns its exit code and both output streams
 * decoded as UTF-16. Start failures become an InvalidOperationException that hints at installing
 * WSL. On cancellation the process tree is killed, the exit and readers get up to one second each,
 * and the cancellation is rethrown.
 */
using System.Diagnostics;
using System.Text;

namespace AgentOfGitra.Services;

internal sealed record WslCommandResult(int ExitCode, string StandardOutput, string StandardError);

internal sealed class WslCommandRunner : IWslCommandRunner
{
	public async Task<WslCommandResult> RunAsync(
		IReadOnlyList<string> arguments,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ProcessStartInfo startInfo = new()
		{
			FileName = "wsl.exe",
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			StandardOutputEncoding = Encoding.Unicode,
			StandardErrorEncoding = Encoding.Unicode
		};
		// ArgumentList passes each argument separately, so no manual quoting is needed.
		foreach (string argument in arguments)
			startInfo.ArgumentList.Add(argument);
		using Process process = new() { StartInfo = startInfo };
		try { process.Start(); }
		catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
			or InvalidOperationException)
		{
			throw new InvalidOperationException(
				"Unable to start wsl.exe. Verify that Windows Subsystem for Linux is installed.",
				exception);
		}
		// Both streams are read concurrently before waiting for exit, so a full pipe buffer cannot
		// stall the child process.
		var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
		var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
		try
		{
			await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
			var exitCode = process.ExitCode;
			var output = await outputTask.ConfigureAwait(false);
			var error = await errorTask.ConfigureAwait(false);
			return new(exitCode, output, error);
		}
		catch (OperationCanceledException)
		{
			TryKill(process);
			// Timeouts and errors while draining are swallowed so that the original cancellation
			// propagates.
			try
			{
				await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
				await Task.WhenAll(outputTask, errorTask).WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
			}
			catch { }
			throw;
		}
	}

	private static void TryKill(Process process)
	{
		// The HasExited check and the empty catch cover a process that ends before or during Kill.
		try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
		catch { }
	}
}
