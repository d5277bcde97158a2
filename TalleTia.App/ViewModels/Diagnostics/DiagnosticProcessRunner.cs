/*
 * Runs an external command with both output streams redirected, waits for it up to a timeout, and
 * turns the result into one text block for a diagnostic report. Start failures, timeouts and other
 * exceptions come back as a short message instead of an exception. Cancellation by the caller's
 * token kills the child process tree and is rethrown.
 */
using System.Diagnostics;
using System.Text;

namespace TalleTia.App.ViewModels.Diagnostics;

internal static class DiagnosticProcessRunner
{
    public static async Task<string> CaptureAsync(
        string fileName,
        IEnumerable<string> arguments,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Redirection needs UseShellExecute off. ArgumentList passes each argument separately, so
        // the runtime quotes arguments that contain spaces.
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in arguments)
            startInfo.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
                return $"Не удалось запустить {fileName}.";

            // The linked source fires either on caller cancellation or after the timeout, so one
            // token covers both cases.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            // Both pipes start draining before the wait, so a child that fills one pipe's buffer
            // cannot stall while nothing reads it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The caller's token is not cancelled here, so the timeout fired. A 30-second
                // timeout reports "30" through the F0 format.
                TryKill(process);
                return $"{fileName}: таймаут через {timeout.TotalSeconds:F0} с.";
            }
            catch (OperationCanceledException)
            {
                // A cancelled run stops the child too; disposing Process does not.
                TryKill(process);
                throw;
            }

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);

            var sb = new StringBuilder();
            // The report text is a command echo with the arguments joined by spaces, then the exit
            // code, stdout, and stderr under its own heading. Blank streams are left out.
            sb.AppendLine($"$ {fileName} {string.Join(' ', arguments)}");
            sb.AppendLine($"exit code: {process.ExitCode}");
            if (!string.IsNullOrWhiteSpace(stdout))
                sb.AppendLine(stdout.TrimEnd());
            if (!string.IsNullOrWhiteSpace(stderr))
            {
                sb.AppendLine("stderr:");
                sb.AppendLine(stderr.TrimEnd());
            }

            return sb.ToString().TrimEnd();
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not turn cancellation into a message.
            throw;
        }
        catch (Exception ex)
        {
            // For example, a failure to start a missing executable ends up here as text.
            return $"{fileName}: {ex.Message}";
        }
    }

    private static void TryKill(Process process)
    {
        // Kills the whole tree, not only the direct child. Errors are ignored because the process
        // may already have exited.
        try { process.Kill(entireProcessTree: true); }
        catch { /* already gone */ }
    }
}
