using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TalleTia.Infrastructure.Platform;

/// <summary>
/// Сторона root привилегированного хелпера (<c>--privileged-helper --socket &lt;path&gt;</c>).
/// Один клиент на Unix-сокете, протокол WindowsVpnServiceHost: строка JSON на запрос,
/// ответ <c>{"id","ok","error"}</c>, события vpn-log и vpn-exited. Когда клиент уходит,
/// VPN-процесс останавливается и хост завершается.
/// </summary>
public static class LinuxPrivilegedHelperHost
{
    /// <summary>
    /// install-files may replace only these exact directories. The check is an exact string match,
    /// so a trailing slash or any other spelling is rejected.
    /// </summary>
    private static readonly string[] AllowedTargetDirs = ["/opt/trusttunnel", "/opt/amneziawg"];

    [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
    private static extern int Chown(string path, int owner, int group);

    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int Kill(int pid, int signal);

    private const int SIGTERM = 15;

    public static async Task<int> RunAsync(string? socketPath)
    {
        // Exit code 2 means no socket path was given; 0 means a session ended normally.
        if (string.IsNullOrWhiteSpace(socketPath)) return 2;

        // On Unix the pipe server binds a socket file at this path, and that fails if a stale file
        // from an earlier run is still there.
        try { File.Delete(socketPath); } catch { }
        await using var server = new NamedPipeServerStream(socketPath, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        // Сокет доступен только пользователю, запустившему хелпер через pkexec.
        if (int.TryParse(Environment.GetEnvironmentVariable("PKEXEC_UID"), out var uid))
            _ = Chown(socketPath, uid, -1);
        // Mode 0600 is applied after the chown, so only the owner can connect: the pkexec caller,
        // or root when PKEXEC_UID is absent.
        File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

        // Only one connection is ever served. When that client leaves, the host returns.
        await server.WaitForConnectionAsync().ConfigureAwait(false);
        var session = new Session(server);
        try
        {
            await session.ServeAsync().ConfigureAwait(false);
        }
        finally
        {
            // The VPN is stopped on every exit path, including read errors, so a vanished client
            // never leaves a tunnel running.
            await session.StopVpnAsync().ConfigureAwait(false);
            try { File.Delete(socketPath); } catch { }
        }
        return 0;
    }

    private sealed class Session(NamedPipeServerStream server)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly object _vpnLock = new();
        /// <summary>
        /// No BOM is written, so every line starts directly with JSON. AutoFlush sends each line as
        /// soon as it is written.
        /// </summary>
        private readonly StreamWriter _writer = new(server, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };
        private Process? _vpnProcess;

        public async Task ServeAsync()
        {
            using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            while (server.IsConnected)
            {
                string? line;
                try { line = await reader.ReadLineAsync().ConfigureAwait(false); }
                catch (IOException) { break; }
                if (line is null) break;
                // Blank lines get no reply.
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Requests run one at a time in arrival order, so a slow awg-quick call delays
                // every later reply.
                await HandleRequestAsync(line).ConfigureAwait(false);
            }
        }

        private async Task HandleRequestAsync(string line)
        {
            // If parsing fails before the id is read, the error reply carries an empty id.
            string id = "";
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                JsonElement root = doc.RootElement;
                id = root.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() ?? "" : "";
                string? cmd = root.TryGetProperty("cmd", out JsonElement cmdEl) ? cmdEl.GetString() : null;
                switch (cmd)
                {
                    case "vpn-start":
                        StartVpn(root);
                        break;
                    case "vpn-stop":
                        await StopVpnAsync().ConfigureAwait(false);
                        break;
                    case "install-files":
                        InstallFiles(root);
                        break;
                    case "awg-up":
                    case "awg-down":
                        await RunAwgQuickAsync(cmd == "awg-up" ? "up" : "down", root).ConfigureAwait(false);
                        break;
                    case null or "":
                        throw new InvalidOperationException("Отсутствует поле cmd.");
                    default:
                        throw new InvalidOperationException("Неизвестная команда: " + cmd);
                }
                // Every non-blank request gets exactly one reply: ok true, or ok false with the
                // exception message.
                await WriteAsync(w => { w.WriteString("id", id); w.WriteBoolean("ok", true); }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await WriteAsync(w =>
                {
                    w.WriteString("id", id);
                    w.WriteBoolean("ok", false);
                    w.WriteString("error", ex.Message);
                }).ConfigureAwait(false);
            }
        }

        private void StartVpn(JsonElement root)
        {
            string binary = RequireBinary(root, "trusttunnel_client");
            string configPath = RequireString(root, "configPath");
            string logLevel = root.TryGetProperty("logLevel", out JsonElement lvl) && lvl.ValueKind == JsonValueKind.String
                ? lvl.GetString() ?? "debug"
                : "debug";
            // Only these five values ever reach the client's command line.
            if (logLevel is not ("trace" or "debug" or "info" or "warn" or "error"))
                throw new InvalidOperationException("logLevel '" + logLevel + "' не входит в whitelist (trace|debug|info|warn|error).");

            lock (_vpnLock)
            {
                // Only one VPN process runs at a time; a second start fails until the first has
                // exited.
                if (_vpnProcess is { HasExited: false })
                    throw new InvalidOperationException("VPN уже запущен хелпером.");

                var process = StartRedirected(binary, "--config", configPath, "-l", logLevel);
                _vpnProcess = process;
                // Both pumps finish before vpn-exited is sent, so the client receives every log
                // line before the exit event.
                var stdout = Task.Run(() => PumpAsync(process.StandardOutput, "stdout"));
                var stderr = Task.Run(() => PumpAsync(process.StandardError, "stderr"));
                _ = Task.Run(async () =>
                {
                    await process.WaitForExitAsync().ConfigureAwait(false);
                    await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
                    await WriteAsync(w =>
                    {
                        w.WriteString("event", "vpn-exited");
                        w.WriteNumber("exitCode", process.ExitCode);
                    }).ConfigureAwait(false);
                    lock (_vpnLock)
                    {
                        // The slot is cleared only if no newer process has taken it in the
                        // meantime.
                        if (ReferenceEquals(_vpnProcess, process)) _vpnProcess = null;
                    }
                });
            }
        }

        /// <summary>SIGTERM, через 5 с SIGKILL; без запущенного процесса — ничего.</summary>
        public async Task StopVpnAsync()
        {
            Process? process;
            // The process is read under the lock but stopped outside it, so the exit watcher can
            // take the lock during the 5 s wait.
            lock (_vpnLock) process = _vpnProcess;
            if (process is null) return;
            try
            {
                if (process.HasExited) return;
                // SIGTERM goes through libc because Process.Kill only sends SIGKILL, which would
                // give the client no chance to shut down.
                _ = Kill(process.Id, SIGTERM);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await process.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().ConfigureAwait(false);
                }
            }
            catch (InvalidOperationException)
            {
                // Процесс уже завершён и освобождён.
            }
        }

        private static void InstallFiles(JsonElement root)
        {
            string sourceDir = RequireString(root, "sourceDir");
            string targetDir = RequireString(root, "targetDir");
            string expected = RequireString(root, "expectedBinaryName");
            if (!AllowedTargetDirs.Contains(targetDir))
                throw new InvalidOperationException("targetDir '" + targetDir + "' не разрешён.");
            if (!Directory.Exists(sourceDir))
                throw new InvalidOperationException("Каталог не найден: " + sourceDir);
            if (!File.Exists(Path.Combine(sourceDir, expected)))
                throw new InvalidOperationException("В каталоге нет " + expected + ".");

            // The target is wiped first, so files that are no longer in the source do not survive
            // a reinstall.
            if (Directory.Exists(targetDir)) Directory.Delete(targetDir, recursive: true);
            foreach (var dir in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(targetDir, Path.GetRelativePath(sourceDir, dir)));
            // This is needed when sourceDir has no subdirectories, since the loop above then
            // creates nothing.
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(targetDir, Path.GetRelativePath(sourceDir, file)), overwrite: true);

            var executables = new List<string> { expected };
            if (root.TryGetProperty("extraExecutables", out JsonElement extras) && extras.ValueKind == JsonValueKind.Array)
                executables.AddRange(extras.EnumerateArray().Select(e => e.GetString() ?? "").Where(e => e.Length > 0));
            // This equals octal 0755: rwx for the owner, r-x for group and others.
            const UnixFileMode mode0755 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
            foreach (var name in executables)
            {
                var path = Path.Combine(targetDir, name);
                if (File.Exists(path)) File.SetUnixFileMode(path, mode0755);
            }
        }

        private async Task RunAwgQuickAsync(string action, JsonElement root)
        {
            string binary = RequireBinary(root, "awg-quick");
            string configPath = RequireString(root, "configPath");
            // Unlike vpn-start, this waits for awg-quick to finish. Its output is still forwarded
            // as vpn-log events while it runs.
            using var process = StartRedirected(binary, action, configPath);
            var stderrText = new StringBuilder();
            var stdout = PumpAsync(process.StandardOutput, "stdout");
            var stderr = PumpAsync(process.StandardError, "stderr", stderrText);
            await process.WaitForExitAsync().ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            // A non-zero exit becomes the request's error: the stderr text if there is any,
            // otherwise the exit code.
            if (process.ExitCode != 0)
                throw new InvalidOperationException(stderrText.Length > 0
                    ? stderrText.ToString().Trim()
                    : $"awg-quick {action} завершился с кодом {process.ExitCode}.");
        }

        private async Task PumpAsync(StreamReader reader, string stream, StringBuilder? copy = null)
        {
            try
            {
                // A read error ends the pump quietly, so callers awaiting it never see an
                // exception.
                while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    copy?.AppendLine(line);
                    await WriteAsync(w =>
                    {
                        w.WriteString("event", "vpn-log");
                        w.WriteString("stream", stream);
                        w.WriteString("line", line);
                    }).ConfigureAwait(false);
                }
            }
            catch (IOException)
            {
            }
        }

        private static Process StartRedirected(string binary, params string[] args)
        {
            var psi = new ProcessStartInfo
            {
                FileName = binary,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(binary) ?? Environment.CurrentDirectory,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            return Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить " + binary + ".");
        }

        private async Task WriteAsync(Action<Utf8JsonWriter> body)
        {
            // The JSON is built before taking the lock, so only the write itself is serialised and
            // each message stays one line.
            using var buffer = new MemoryStream();
            using (var json = new Utf8JsonWriter(buffer))
            {
                json.WriteStartObject();
                body(json);
                json.WriteEndObject();
            }
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Messages written after a disconnect are dropped silently.
                if (server.IsConnected)
                    await _writer.WriteLineAsync(Encoding.UTF8.GetString(buffer.ToArray())).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Клиент ушёл; ServeAsync это увидит и завершит сессию.
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private static string RequireBinary(JsonElement root, string expectedName)
        {
            string binary = RequireString(root, "binary");
            // The path must exist and its file name must equal expectedName exactly, case
            // included.
            if (!File.Exists(binary) || Path.GetFileName(binary) != expectedName)
                throw new InvalidOperationException("binary должен быть существующим файлом " + expectedName + ".");
            return binary;
        }

        private static string RequireString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out JsonElement el) || el.ValueKind != JsonValueKind.String)
                throw new InvalidOperationException("Отсутствует поле " + name + ".");
            string value = el.GetString() ?? "";
            // Whitespace-only values are rejected just like missing ones.
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Пустое поле " + name + ".");
            return value;
        }
    }
}
