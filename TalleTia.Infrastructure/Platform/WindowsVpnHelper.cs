/*
 * Runs the program as a helper that launches the VPN client binary given by --binary, appends its
 * output to the --log file, and kills it when the --stop file appears or the --owner-pid process
 * is gone. RunAsync checks every option before anything starts, and RunClientAsync polls the stop
 * conditions while two pump tasks copy stdout and stderr through the shared log lock.
 * KillTrustTunnelProcesses is a separate entry that ends client processes by name. Both entries
 * return 2 off Windows.
 */
using System.Diagnostics;
using System.Text;

namespace TalleTia.Infrastructure.Platform;

public static class WindowsVpnHelper
{
    public const string Argument = "--windows-vpn-helper";
    public const string KillArgument = "--windows-kill-vpn";

    /// <summary>
    /// Serializes every append from both pumps and from the error path in RunAsync, so each written
    /// line stays whole in the shared log file.
    /// </summary>
    private static readonly SemaphoreSlim LogLock = new(1, 1);

    // Убивает любые процессы trusttunnel_client / TrustTunnelClient.
    // Возвращает 0, если все найденные процессы завершены, 1 — если какой-то не удалось убить,
    // 2 — если это не Windows.
    public static int KillTrustTunnelProcesses()
    {
        if (!OperatingSystem.IsWindows()) return 2;

        var anyRemains = false;
        // Both spellings are searched, and the killed set stops a pid found under both names from
        // being handled twice.
        string[] names = ["trusttunnel_client", "TrustTunnelClient"];
        var killed = new HashSet<int>();

        foreach (var name in names)
        {
            Process[] candidates;
            // A name whose process listing throws is skipped without setting anyRemains, so it
            // does not change the return value.
            try
            {
                candidates = Process.GetProcessesByName(name);
            }
            catch { continue; }

            foreach (var p in candidates)
            {
                using (p)
                {
                    int pid;
                    try
                    {
                        // A process whose Id can no longer be read is skipped.
                        pid = p.Id;
                    }
                    catch { continue; }

                    if (!killed.Add(pid)) continue;

                    try
                    {
                        // Kill with entireProcessTree also ends child processes; any throw from
                        // HasExited or Kill counts as a survivor and makes the result 1.
                        if (!p.HasExited) p.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                        anyRemains = true;
                    }
                }
            }
        }

        return anyRemains ? 1 : 0;
    }

    public static async Task<int> RunAsync(string[] args)
    {
        if (!OperatingSystem.IsWindows()) return 2;

        // Stays empty until --log has been read, so a failure before that point is not logged
        // anywhere.
        var logPath = "";
        try
        {
            var binaryPath = RequireArgument(args, "--binary");
            var configPath = RequireArgument(args, "--config");
            logPath = RequireArgument(args, "--log");
            var stopPath = RequireArgument(args, "--stop");
            var ownerPid = RequireArgument(args, "--owner-pid");
            var logLevel = OptionalArgument(args, "--log-level") ?? "debug";

            ValidateExistingFile(binaryPath, "binary");
            ValidateExistingFile(configPath, "config");
            ValidateWritableLogPath(logPath);
            ValidateStopPath(stopPath);

            // For example, an owner pid of "0" or "abc" throws here, and RunAsync returns 1.
            if (!int.TryParse(ownerPid, out var owner) || owner <= 0)
                throw new InvalidOperationException("Некорректный owner pid.");

            return await RunClientAsync(binaryPath, configPath, logPath, stopPath, owner, logLevel)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (!string.IsNullOrWhiteSpace(logPath))
            {
                try
                {
                    // Passing "stderr" as the stream name gives this line the E tab prefix, like
                    // the client's own error output.
                    await AppendLogAsync(logPath, "stderr", $"[{DateTime.UtcNow:O}] [ERROR] Windows helper error: {ex.Message}", CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Any validation or start failure gives 1; on success the client's exit code is
            // returned instead.
            return 1;
        }
    }

    private static async Task<int> RunClientAsync(
        string binaryPath,
        string configPath,
        string logPath,
        string stopPath,
        int ownerPid,
        string logLevel)
    {
        // Null when no process has that pid, in which case the first loop pass stops the client at
        // once.
        using var owner = TryOpenOwnerProcess(ownerPid);
        // Cancels only the two pumps, after the client has exited.
        using var cts = new CancellationTokenSource();

        var psi = new ProcessStartInfo
        {
            FileName = binaryPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // TT-клиент пишет stdout/stderr в UTF-8; без явной кодировки вывод читался бы
            // в системной ANSI-кодировке и не-ASCII символы в логе превращались бы в мусор.
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(binaryPath) ?? Environment.CurrentDirectory,
        };
        // ArgumentList quotes each item separately, so paths with spaces reach the client as one
        // argument each.
        psi.ArgumentList.Add("--config");
        psi.ArgumentList.Add(configPath);
        psi.ArgumentList.Add("-l");
        psi.ArgumentList.Add(logLevel);

        using var process = new Process { StartInfo = psi };

        if (!process.Start())
            throw new InvalidOperationException("Не удалось запустить trusttunnel_client.");

        // Each stream is drained on its own task, so neither redirected pipe fills up and blocks
        // the client.
        var stdout = Task.Run(() => PumpAsync(process.StandardOutput, logPath, "stdout", cts.Token));
        var stderr = Task.Run(() => PumpAsync(process.StandardError, logPath, "stderr", cts.Token));

        try
        {
            // Опрос раз в 250 мс: появление stop-файла или завершение процесса-владельца
            // останавливают клиента.
            while (!process.HasExited)
            {
                if (File.Exists(stopPath) || owner == null || owner.HasExited)
                {
                    StopProcess(process);
                    break;
                }

                await Task.Delay(250).ConfigureAwait(false);
            }

            // Waits for the kill to finish as well, so ExitCode is readable.
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode;
        }
        finally
        {
            // Даём pump-таскам дочитать остаток вывода, затем останавливаем чтение
            try { await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
            // After the grace period, pumps still waiting in ReadLineAsync are cancelled;
            // PumpAsync swallows the cancellation.
            cts.Cancel();
            try
            {
                // Ensures both pumps have finished before the process and token source are
                // disposed.
                await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            }
            catch { }
        }
    }

    private static async Task PumpAsync(StreamReader reader, string logPath, string streamName, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                // Null means the client closed that stream.
                if (line == null) break;
                await AppendLogAsync(logPath, streamName, line, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static async Task AppendLogAsync(string logPath, string streamName, string line, CancellationToken ct)
    {
        // For example, a stdout line "connected" is stored as "O", a tab, then "connected".
        var prefix = string.Equals(streamName, "stderr", StringComparison.Ordinal) ? "E\t" : "O\t";
        // Cancellation while waiting here throws, which ends the pump.
        await LogLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await File.AppendAllTextAsync(logPath, prefix + line + Environment.NewLine, Encoding.UTF8, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            LogLock.Release();
        }
    }

    private static void StopProcess(Process process)
    {
        try
        {
            // Kill errors are ignored; the caller still waits for the exit.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    private static Process? TryOpenOwnerProcess(int ownerPid)
    {
        try { return Process.GetProcessById(ownerPid); }
        catch { return null; }
    }

    private static string RequireArgument(string[] args, string name) =>
        OptionalArgument(args, name) ?? throw new InvalidOperationException($"Отсутствует аргумент {name}.");

    private static string? OptionalArgument(string[] args, string name)
    {
        // The loop stops one short of the end, so a name in last position with no value counts as
        // missing; matching ignores case and the first match wins, e.g. ["--CONFIG","a.conf"]
        // yields "a.conf".
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    private static void ValidateExistingFile(string path, string label)
    {
        // A relative path is rejected even when the file exists.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
            throw new InvalidOperationException($"Некорректный путь {label}: {path}");
    }

    private static void ValidateWritableLogPath(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new InvalidOperationException($"Некорректный путь log: {path}");

        // Only the parent directory is created; the log file itself appears on the first append.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    private static void ValidateStopPath(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new InvalidOperationException($"Некорректный путь stop: {path}");

        // Only the directory is created; the stop file is a signal that appears later.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }
}
