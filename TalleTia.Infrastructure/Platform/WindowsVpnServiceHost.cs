/*
 * Runs as a Windows service that listens on one named pipe, reads newline-delimited JSON commands
 * from a single connected client, and starts or stops a VPN client process for it. Each request is
 * answered with a JSON line carrying its id and an ok flag, and the child process's stdout, stderr
 * and exit are forwarded to the same client as event lines. The VPN process fields are guarded by
 * _vpnLock, while _writeLock keeps lines from different writers from interleaving on the pipe. Any
 * running VPN process is killed when the client disconnects, a pipe error occurs or the service
 * stops, and its temporary config folder is removed once it exits.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace TalleTia.Infrastructure.Platform;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsVpnServiceHost : ServiceBase
{
    public const string Argument = "--windows-vpn-service";
    /// <summary>
    /// Pipe name passed to CreateServerStream; a client must open a pipe with this name to send
    /// commands.
    /// </summary>
    public const string PipeName = "TalleTia.WindowsVpnService";

    /// <summary>
    /// Only one line goes onto the pipe at a time, because both output pumps, the exit watcher and
    /// request handling can all write concurrently.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Guards the _vpn* fields below as one group: StartVpn sets them together, and
    /// WatchVpnExitAsync clears them only while _vpnProcess is still the process it watched.
    /// </summary>
    private readonly object _vpnLock = new();
    private CancellationTokenSource? _serviceCts;
    private Task? _acceptTask;
    /// <summary>
    /// Writer of the currently connected client, or null; WriteEventAsync discards output while it
    /// is null.
    /// </summary>
    private StreamWriter? _clientWriter;
    private Process? _vpnProcess;
    private CancellationTokenSource? _vpnCts;
    private Task? _vpnStdoutTask;
    private Task? _vpnStderrTask;
    private Task? _vpnExitTask;

    public WindowsVpnServiceHost()
    {
        ServiceName = WindowsVpnServiceInstaller.ServiceName;
        CanStop = true;
        CanShutdown = true;
    }

    /// <summary>
    /// Returns 2 without starting anything when not on Windows; otherwise blocks in ServiceBase.Run
    /// until the service ends, then returns 0.
    /// </summary>
    public static int Run()
    {
        if (!OperatingSystem.IsWindows()) return 2;
        Run(new WindowsVpnServiceHost());
        return 0;
    }

    protected override void OnStart(string[] args)
    {
        _serviceCts = new CancellationTokenSource();
        // OnStart has to return promptly, so the accept loop runs on the thread pool until
        // StopHost cancels its token.
        _acceptTask = Task.Run(() => AcceptLoopAsync(_serviceCts.Token));
    }

    protected override void OnStop()
    {
        StopHost();
    }

    protected override void OnShutdown()
    {
        StopHost();
        base.OnShutdown();
    }

    /// <summary>
    /// Order matters: cancelling first stops new clients from being accepted, then the VPN is
    /// killed, then the loop gets up to 5 seconds to finish. Each step swallows its exceptions so
    /// the stop always completes.
    /// </summary>
    private void StopHost()
    {
        try { _serviceCts?.Cancel(); } catch { }
        try { StopVpnIfRunningAsync().GetAwaiter().GetResult(); } catch { }
        try { _acceptTask?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _serviceCts?.Dispose();
        _serviceCts = null;
    }

    /// <summary>
    /// Serves one client at a time: each pass makes a fresh pipe instance, waits for a connection,
    /// handles it until disconnect and disposes it. Cancellation ends the loop, while any other
    /// failure kills the VPN and pauses 500 ms before the next pass, so a failing pipe does not
    /// spin.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server = CreateServerStream();
            try
            {
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await HandleClientAsync(server, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                await StopVpnIfRunningAsync().ConfigureAwait(false);
                try
                {
                    await Task.Delay(500, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            finally
            {
                await server.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Authenticated users get read/write so a non-elevated app can connect, and LocalSystem and
    /// Administrators get full control. A limit of one instance means no second client can connect
    /// while one is being served.
    /// </summary>
    private static NamedPipeServerStream CreateServerStream()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Byte,
            options: PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            security);
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Responses are UTF-8 without a BOM and flushed per line. Both wrappers leave the pipe
        // open because the accept loop disposes it.
        await using StreamWriter writer = new(server, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        _clientWriter = writer;
        try
        {
            while (!ct.IsCancellationRequested && server.IsConnected)
            {
                string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                // A null line means the client closed its end, which ends the session.
                if (line is null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;
                await HandleRequestAsync(line, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Clears the shared writer only if it is still this session's, then kills the VPN so
            // it does not outlive its client.
            if (ReferenceEquals(_clientWriter, writer)) _clientWriter = null;
            await StopVpnIfRunningAsync().ConfigureAwait(false);
        }
    }

    private async Task HandleRequestAsync(string line, CancellationToken ct)
    {
        // Stays "" when parsing fails before the id is read, so a malformed line gets a response
        // with an empty id.
        string id = "";
        try
        {
            using JsonDocument doc = JsonDocument.Parse(line);
            JsonElement root = doc.RootElement;
            id = root.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() ?? "" : "";
            string? cmd = root.TryGetProperty("cmd", out JsonElement cmdEl) ? cmdEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(cmd)) throw new InvalidOperationException("Отсутствует поле cmd.");
            // Any parse or dispatch exception becomes an ok:false response with its message. For
            // example, {"id":"7","cmd":"vpn-stop"} is answered with {"id":"7","ok":true}.
            await DispatchAsync(cmd, root, ct).ConfigureAwait(false);
            await WriteResponseAsync(id, true, null, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await WriteResponseAsync(id, false, ex.Message, ct).ConfigureAwait(false);
        }
    }

    private async Task DispatchAsync(string cmd, JsonElement root, CancellationToken ct)
    {
        switch (cmd)
        {
            // Succeeds once the process has started, not once the tunnel is up; later progress
            // arrives as vpn-log and vpn-exited events.
            case "vpn-start":
                StartVpn(root, ct);
                break;
            case "vpn-stop":
                await StopVpnIfRunningAsync().ConfigureAwait(false);
                break;
            case "kill-vpn":
                await StopVpnIfRunningAsync().ConfigureAwait(false);
                // Runs after this service's own process has been stopped; a nonzero return code is
                // reported to the client as an error.
                int rc = WindowsVpnHelper.KillTrustTunnelProcesses();
                if (rc != 0) throw new InvalidOperationException($"kill-vpn завершился с кодом {rc}.");
                break;
            default:
                throw new InvalidOperationException("Неизвестная команда: " + cmd);
        }
    }

    private void StartVpn(JsonElement root, CancellationToken ct)
    {
        string binaryPath = RequireString(root, "binary");
        // A missing or non-string logLevel falls back to "debug", which ValidateLogLevel then
        // accepts.
        string logLevel = root.TryGetProperty("logLevel", out JsonElement logLevelEl) && logLevelEl.ValueKind == JsonValueKind.String
            ? logLevelEl.GetString() ?? "debug"
            : "debug";
        if (!root.TryGetProperty("configContent", out JsonElement configEl) || configEl.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("Отсутствует поле configContent.");
        string configContent = configEl.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(configContent)) throw new InvalidOperationException("Пустое поле configContent.");

        // All inputs are checked before the config file is written, so a rejected request leaves
        // no temporary folder behind.
        WindowsVpnServiceInstaller.ValidateTrustTunnelBinary(binaryPath);
        ValidateLogLevel(logLevel);
        string configPath = WriteServiceTempConfig(configContent);

        try
        {
            lock (_vpnLock)
            {
                Process? existing = _vpnProcess;
                // A previous process that has exited but is not yet cleared by its watcher does
                // not block a new start.
                if (existing is not null && !existing.HasExited)
                    throw new InvalidOperationException("VPN уже запущен helper-сервисом.");

                var psi = new ProcessStartInfo
                {
                    FileName = binaryPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(binaryPath) ?? Environment.CurrentDirectory,
                };
                // ArgumentList passes each item as a separate argument, so a config path
                // containing spaces stays one argument.
                psi.ArgumentList.Add("--config");
                psi.ArgumentList.Add(configPath);
                psi.ArgumentList.Add("-l");
                psi.ArgumentList.Add(logLevel);

                var process = new Process { StartInfo = psi };
                if (!process.Start()) throw new InvalidOperationException("Не удалось запустить trusttunnel_client.");

                // Linked to the session token, so the output pumps also stop when the client
                // session ends; StopVpnIfRunningAsync cancels it directly as well.
                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _vpnProcess = process;
                _vpnCts = linkedCts;
                _vpnStdoutTask = Task.Run(() => PumpVpnStreamAsync(process.StandardOutput, "stdout", linkedCts.Token));
                _vpnStderrTask = Task.Run(() => PumpVpnStreamAsync(process.StandardError, "stderr", linkedCts.Token));
                // Once started, the watcher owns disposing the process and deleting the config
                // folder; the catch below covers only failures up to this point.
                _vpnExitTask = Task.Run(() => WatchVpnExitAsync(process, configPath));
            }
        }
        catch
        {
            DeleteServiceTempConfig(configPath);
            throw;
        }
    }

    /// <summary>
    /// Forwards each line as {"event":"vpn-log","stream":...,"line":...} until end of stream or
    /// cancellation. All exceptions are swallowed so this task never faults, which
    /// WatchVpnExitAsync relies on when it awaits it.
    /// </summary>
    private async Task PumpVpnStreamAsync(StreamReader reader, string streamName, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null) break;
                await WriteEventAsync(writer =>
                {
                    writer.WriteString("event", "vpn-log");
                    writer.WriteString("stream", streamName);
                    writer.WriteString("line", line);
                }, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private async Task WatchVpnExitAsync(Process process, string configPath)
    {
        // Reported as -1 if waiting for the exit fails.
        int exitCode = -1;
        try
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
            exitCode = process.ExitCode;

            Task? stdoutTask = _vpnStdoutTask;
            Task? stderrTask = _vpnStderrTask;
            // Waiting for both pumps makes vpn-exited arrive after the process's last log lines.
            if (stdoutTask is not null) await stdoutTask.ConfigureAwait(false);
            if (stderrTask is not null) await stderrTask.ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            await WriteEventAsync(writer =>
            {
                writer.WriteString("event", "vpn-exited");
                writer.WriteNumber("exitCode", exitCode);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }

        lock (_vpnLock)
        {
            // After the exit, a new process may already have been started before this lock is
            // taken; the reference check stops this watcher from clearing that newer process's
            // state.
            if (ReferenceEquals(_vpnProcess, process))
            {
                _vpnProcess = null;
                _vpnCts?.Dispose();
                _vpnCts = null;
                _vpnStdoutTask = null;
                _vpnStderrTask = null;
                _vpnExitTask = null;
            }
        }

        try { process.Dispose(); } catch { }
        DeleteServiceTempConfig(configPath);
    }

    /// <summary>
    /// Takes a snapshot under the lock and kills outside it, waiting at most 10 seconds for the
    /// exit. It leaves the fields untouched; WatchVpnExitAsync clears them when the process ends.
    /// </summary>
    private async Task StopVpnIfRunningAsync()
    {
        Process? process;
        CancellationTokenSource? cts;
        lock (_vpnLock)
        {
            process = _vpnProcess;
            cts = _vpnCts;
        }

        if (process is null) return;
        try { cts?.Cancel(); } catch { }
        if (!process.HasExited)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
        }
        try
        {
            using CancellationTokenSource waitCts = new(TimeSpan.FromSeconds(10));
            await process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private async Task WriteResponseAsync(string id, bool ok, string? error, CancellationToken ct)
    {
        await WriteEventAsync(writer =>
        {
            writer.WriteString("id", id);
            writer.WriteBoolean("ok", ok);
            // The error text defaults to "unknown error" when none is given.
            if (!ok) writer.WriteString("error", error ?? "unknown error");
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the JSON outside the lock, then writes it as one line under _writeLock.
    /// </summary>
    private async Task WriteEventAsync(Action<Utf8JsonWriter> writeBody, CancellationToken ct)
    {
        StreamWriter? writer = _clientWriter;
        if (writer is null) return;

        using var buffer = new MemoryStream();
        using (var jsonWriter = new Utf8JsonWriter(buffer))
        {
            jsonWriter.WriteStartObject();
            writeBody(jsonWriter);
            jsonWriter.WriteEndObject();
        }
        string line = Encoding.UTF8.GetString(buffer.ToArray());

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The writer was captured before waiting; if the client changed meanwhile, the line is
            // dropped instead of going to the new client.
            if (!ReferenceEquals(_clientWriter, writer)) return;
            await writer.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Rejects a field that is missing, not a JSON string, or only whitespace.
    /// </summary>
    private static string RequireString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement el) || el.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("Отсутствует поле " + name + ".");
        string value = el.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Пустое поле " + name + ".");
        return value;
    }

    private static void ValidateLogLevel(string level)
    {
        // Any other value, such as "verbose" or "DEBUG", is rejected.
        if (level is "trace" or "debug" or "info" or "warn" or "error") return;
        throw new InvalidOperationException("logLevel '" + level + "' не входит в whitelist (trace|debug|info|warn|error).");
    }

    private static string WriteServiceTempConfig(string configContent)
    {
        // A fresh folder with a random name, made by the service itself, so no other user can
        // create it beforehand.
        string dir = Directory.CreateTempSubdirectory("TalleTia-service-run-").FullName;
        // The file name is a new GUID as 32 hex digits with a .toml extension.
        string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".toml");
        File.WriteAllText(path, configContent, new UTF8Encoding(false));
        return path;
    }

    private static void DeleteServiceTempConfig(string configPath)
    {
        // Removes the whole folder made by WriteServiceTempConfig, not just the file, and ignores
        // failures.
        try { Directory.Delete(Path.GetDirectoryName(configPath)!, recursive: true); } catch { }
    }
}
