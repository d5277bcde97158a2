/*
 * Talks to a helper service over a named pipe using one JSON object per line, matching replies to
 * requests by id. SendAsync connects lazily; each new connection starts one reader task, which
 * completes the waiting request whose id arrives or raises VpnLogReceived and VpnExited for lines
 * carrying an "event" field. When the reader ends, every pending request fails with a pipe-closed
 * error. SendAsync then gets one retry on a fresh connection.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Platform;

public sealed class WindowsVpnServiceClient : IAsyncDisposable
{
    private const string PipeName = "TalleTia.WindowsVpnService";

    private readonly ILogger _logger;
    private readonly string _pipeName = PipeName;
    /// <summary>
    /// _connectLock lets one caller replace the connection at a time; _writeLock keeps request
    /// lines from interleaving on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Filled by SendOnceAsync before writing, emptied by the reader on reply and by SendOnceAsync
    /// on every exit.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ResponseResult>> _pending = new();

    private NamedPipeClientStream? _client;
    private StreamWriter? _writer;
    private Task? _readerTask;
    /// <summary>
    /// Incremented with Interlocked, so the first id sent is "1".
    /// </summary>
    private long _nextRequestId;

    public WindowsVpnServiceClient(ILogger logger) => _logger = logger;

    /// <summary>
    /// Another pipe with the same protocol; an absolute path is a Unix-domain socket (Linux helper).
    /// </summary>
    public WindowsVpnServiceClient(ILogger logger, string pipeName) : this(logger) => _pipeName = pipeName;

    public event Action<string, string>? VpnLogReceived;
    public event Action<int>? VpnExited;

    public async Task SendAsync(string cmd, object? args = null, CancellationToken ct = default)
    {
        // A pipe-type failure on the first attempt drops the connection, waits 500 ms and tries
        // once more; a second failure, an error reply or cancellation propagates.
        const int maxAttempts = 2;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await SendOnceAsync(cmd, args, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsPipeBrokenException(ex) && !ct.IsCancellationRequested)
            {
                await DisposeCurrentAsync().ConfigureAwait(false);
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
    }

    private static bool IsPipeBrokenException(Exception ex)
    {
        var msg = ex.Message;
        // The texts match the errors thrown by the reader's finally and by the null-writer check
        // in SendOnceAsync, so both lead to a retry; any IOException counts regardless of message.
        if (msg.Contains("closed the pipe", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("broken pipe", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("is not connected", StringComparison.OrdinalIgnoreCase)) return true;
        if (ex is IOException) return true;
        return false;
    }

    private async Task SendOnceAsync(string cmd, object? args, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);

        var id = Interlocked.Increment(ref _nextRequestId).ToString();
        var requestLine = BuildRequest(id, cmd, args);
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the reader task when it sets the result.
        var tcs = new TaskCompletionSource<ResponseResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Registering before the write ensures a fast reply finds its waiter.
        if (!_pending.TryAdd(id, tcs))
            throw new InvalidOperationException($"Duplicate request id {id}");

        try
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_writer == null)
                    throw new InvalidOperationException("Windows VPN helper service is not connected.");

                await _writer.WriteLineAsync(requestLine.AsMemory(), ct).ConfigureAwait(false);
                await _writer.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }

            // Cancellation only ends the wait; a request already written stays sent.
            await using var reg = ct.Register(() => tcs.TrySetCanceled(ct)).ConfigureAwait(false);
            var response = await tcs.Task.ConfigureAwait(false);
            if (!response.Ok)
                throw new InvalidOperationException(response.Error ?? "unknown error");
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // Lock-free fast path; the check is repeated under the lock so concurrent callers never
        // open two connections.
        if (_client?.IsConnected == true) return;

        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_client?.IsConnected == true) return;

            await DisposeCurrentAsync().ConfigureAwait(false);

            var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Connecting gives up after 5 seconds or on caller cancellation, whichever comes
            // first.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(timeoutCts.Token).ConfigureAwait(false);

            _client = client;
            // No BOM, so the first line sent starts directly with JSON; leaveOpen leaves closing
            // the pipe to DisposeCurrentAsync.
            _writer = new StreamWriter(client, new UTF8Encoding(false), leaveOpen: true)
            {
                AutoFlush = true,
            };
            // The reader is bound to this pipe object, so its finally fails pending requests only
            // when this connection ends.
            _readerTask = Task.Run(() => ReaderLoopAsync(client));
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private async Task ReaderLoopAsync(NamedPipeClientStream client)
    {
        try
        {
            using var reader = new StreamReader(client, Encoding.UTF8, true, leaveOpen: true);
            while (client.IsConnected)
            {
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line == null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;
                DispatchLine(line);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Windows VPN helper service pipe reader failed");
        }
        finally
        {
            // Runs on every exit, including a clean end of stream, so no request waits forever on
            // a dead connection.
            var ex = new InvalidOperationException("Windows VPN helper service closed the pipe.");
            foreach (var kv in _pending)
                kv.Value.TrySetException(ex);
        }
    }

    private void DispatchLine(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            // Event is checked first, so a line with both event and id is handled only as an
            // event.
            if (root.TryGetProperty("event", out var eventProp))
            {
                DispatchEvent(eventProp.GetString() ?? "", root);
                return;
            }

            // For example {"id":"3","ok":true} completes request 3; a numeric id makes GetString
            // throw, and the line is logged.
            if (!root.TryGetProperty("id", out var idProp)) return;
            var id = idProp.GetString();
            if (id == null) return;

            // A missing, false or non-boolean ok field counts as failure, and the error text is read
            // only then.
            var ok = root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
            string? error = !ok && root.TryGetProperty("error", out var errProp) ? errProp.GetString() : null;
            // A reply for a request already cancelled or removed is dropped.
            if (_pending.TryRemove(id, out var tcs))
                tcs.TrySetResult(new ResponseResult(ok, error));
        }
        catch (Exception ex)
        {
            // A malformed line or a throwing event subscriber must not end the reader loop while
            // the pipe stays connected.
            _logger.LogWarning(ex, "Invalid message from Windows VPN helper service: {Line}", line);
        }
    }

    private void DispatchEvent(string name, JsonElement root)
    {
        switch (name)
        {
            case "vpn-log":
                var stream = root.TryGetProperty("stream", out var streamProp)
                    ? streamProp.GetString() ?? ""
                    : "";
                var text = root.TryGetProperty("line", out var lineProp)
                    ? lineProp.GetString() ?? ""
                    : "";
                VpnLogReceived?.Invoke(stream, text);
                break;
            case "vpn-exited":
                // A missing exitCode is reported as 0; a non-number throws and is logged by
                // DispatchLine.
                var exit = root.TryGetProperty("exitCode", out var exitProp) ? exitProp.GetInt32() : 0;
                VpnExited?.Invoke(exit);
                break;
        }
    }

    /// <summary>
    /// The properties of args are merged beside id and cmd, e.g. cmd "start" with new { config =
    /// "x" } gives {"id":"1","cmd":"start","config":"x"}; args must serialize to a JSON object.
    /// </summary>
    private static string BuildRequest(string id, string cmd, object? args)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("id", id);
            writer.WriteString("cmd", cmd);

            if (args != null)
            {
                var payload = JsonSerializer.SerializeToElement(args);
                foreach (var prop in payload.EnumerateObject())
                    prop.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        // The writer is disposed before this point, so all its output is flushed into ms.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private async Task DisposeCurrentAsync()
    {
        // Fields are cleared first so new sends reconnect; disposing the pipe ends the reader,
        // which is then awaited so its finally has failed pending requests.
        var client = _client;
        _client = null;
        _writer = null;
        try { client?.Dispose(); } catch { }
        if (_readerTask != null)
        {
            try { await _readerTask.ConfigureAwait(false); } catch { }
            _readerTask = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeCurrentAsync().ConfigureAwait(false);
        // The semaphores are released only after the connection and reader are gone.
        _connectLock.Dispose();
        _writeLock.Dispose();
    }

    private readonly record struct ResponseResult(bool Ok, string? Error);
}
