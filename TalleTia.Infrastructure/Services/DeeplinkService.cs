using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Repositories;
using TalleTia.Infrastructure.Services.Deeplink;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Web;

namespace TalleTia.Infrastructure.Services;

public sealed class DeeplinkService(ILogger<DeeplinkService> logger) : IDeeplinkService
{
    /// <summary>
    /// The server in CreatePipeServer and the client in SendDeeplinkToRunningInstanceAsync both use
    /// this name, so they must agree on it.
    /// </summary>
    private const string PipeName = "ccvpn-dl";
    private const string UriScheme = "tt";
    private readonly ILogger<DeeplinkService> _logger = logger;
    /// <summary>
    /// Only the legacy url= import uses this client, and the 15-second timeout limits how long that
    /// download may take.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// A non-null value marks the pipe server as started, and its token stops the accept loop.
    /// </summary>
    private CancellationTokenSource? _pipeCts;

    /// <summary>
    /// Raised from the accept loop, which runs on a thread-pool task, so handlers do not run on the
    /// thread that called StartPipeServer.
    /// </summary>
    public event EventHandler<string>? DeeplinkReceived;

    // JalriRen-схема (jalriren://...) — формат подписочного ключа, в отличие от tt://.
    public SubscriptionDeeplinkResult? ParseSubscriptionDeeplink(string uri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uri);
        uri = uri.Trim();

        // A URI with another scheme gives null here rather than an exception, unlike
        // ParseDeeplinkAsync, which throws for a wrong scheme.
        if (!uri.StartsWith("jalriren://", StringComparison.OrdinalIgnoreCase))
            return null;

        string base64;
        if (uri.StartsWith("jalriren://sub?", StringComparison.OrdinalIgnoreCase))
            base64 = uri[("jalriren://sub?".Length)..];
        else if (uri.StartsWith("jalriren://", StringComparison.OrdinalIgnoreCase))
            base64 = uri[("jalriren://".Length)..];
        else
            return null;

        if (string.IsNullOrWhiteSpace(base64)) return null;

        byte[] data;
        // Any decoding exception is swallowed, so a malformed payload gives null instead of an
        // error.
        try { data = Deeplink.Base64Url.Decode(base64); }
        catch { return null; }

        return DecodeSubscriptionTLV(data);
    }

    /// <summary>
    /// Reads records made of one tag byte, a varint length and that many UTF-8 bytes. Unknown tags
    /// are consumed and ignored, and a repeated tag keeps its last value. Example: bytes [1, 3,
    /// 'a', 'b', 'c'] give tag 1 and length 3, so apiUrl becomes "abc" and the offset reaches 5.
    /// </summary>
    private static SubscriptionDeeplinkResult? DecodeSubscriptionTLV(byte[] data)
    {
        string? apiUrl = null, apiToken = null, serviceId = null, serviceName = null, userEmail = null;
        int offset = 0;

        while (offset < data.Length)
        {
            if (offset >= data.Length) break;
            byte tag = data[offset++];
            var (len, consumed) = ReadVarint(data, offset);
            offset += consumed;
            // Stops at the first record whose length is negative or runs past the buffer, and
            // keeps the fields read before it.
            if (len < 0 || len > data.Length - offset) break;
            var value = Encoding.UTF8.GetString(data, offset, len);
            offset += len;

            switch (tag)
            {
                case 1: apiUrl = value; break;        // API_URL
                case 5: apiToken = value; break;      // API_TOKEN
                case 6: serviceId = value; break;     // SERVICE_ID
                case 14: serviceName = value; break;  // SERVICE_NAME
                case 12: userEmail = value; break;    // USER_EMAIL
            }
        }

        // The URL, token and service id are required. A missing name becomes "" and a missing
        // email stays null.
        if (string.IsNullOrWhiteSpace(apiUrl)
            || string.IsNullOrWhiteSpace(apiToken)
            || string.IsNullOrWhiteSpace(serviceId))
            return null;

        return new SubscriptionDeeplinkResult(apiUrl, apiToken, serviceId, serviceName ?? "", userEmail);
    }

    /// <summary>
    /// Little-endian groups of 7 bits, where a set high bit means another byte follows. Example:
    /// 0xAC 0x02 gives 0x2C | (0x02 &lt;&lt; 7) = 44 + 256 = 300, with consumed 2. A varint cut off
    /// at the end returns the bits read so far, and a very long one can wrap to a negative or wrong
    /// value, which the caller's range check rejects.
    /// </summary>
    private static (int length, int consumed) ReadVarint(byte[] data, int offset)
    {
        int result = 0, shift = 0, consumed = 0;
        while (offset < data.Length)
        {
            byte b = data[offset++]; consumed++;
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        return (result, consumed);
    }

    public async Task<DeeplinkImportResult?> ParseDeeplinkAsync(string uri, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uri);
        uri = uri.Trim();

        if (!uri.StartsWith($"{UriScheme}://", StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"Ожидается схема '{UriScheme}://'.");

        // Старый формат tt://import?name=…&config=… (legacy v2-семейства).
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && !string.IsNullOrEmpty(parsed.Host)
            && string.Equals(parsed.Host, "import", StringComparison.OrdinalIgnoreCase))
        {
            return await ParseImportQueryAsync(parsed, ct).ConfigureAwait(false);
        }

        // Новый формат: TLV + varint + Base64URL (стандарт v4-семейства).
        try
        {
            var payload = TtDeeplinkDecoder.Decode(uri);
            return BuildFromTlvPayload(payload);
        }
        catch (FormatException ex)
        {
            // Only a FormatException is logged before it is rethrown; any other exception
            // propagates without a log entry.
            _logger.LogWarning(ex, "Не удалось разобрать TLV deeplink");
            throw;
        }
    }

    public void StartPipeServer()
    {
        // Calling this again after the first start does nothing, so only one accept loop runs.
        if (_pipeCts is not null) return;
        _pipeCts = new CancellationTokenSource();
        // The loop is not awaited; it catches its own errors and ends only on cancellation.
        _ = Task.Run(() => AcceptLoopAsync(_pipeCts.Token));
    }

    /// <summary>
    /// Клиентская часть: если уже работает другой экземпляр с защищённым
    /// NamedPipe-сервером, передаём ему deeplink и завершаемся.
    /// Возвращает true, если передача прошла удачно (вторая копия может завершиться).
    /// </summary>
    public static async Task<bool> SendDeeplinkToRunningInstanceAsync(string uri, TimeSpan timeout)
    {
        // All connection, write and flush failures, including the timeout, collapse into false.
        try
        {
            await using var client = new NamedPipeClientStream(
                serverName: ".",
                pipeName: PipeName,
                direction: PipeDirection.Out);

            // One token covers connecting, writing and flushing, so the timeout limits the whole
            // send.
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(cts.Token).ConfigureAwait(false);

            // No terminator is written: the server reads until the pipe closes, which happens when
            // the client is disposed at the end of this scope.
            var bytes = Encoding.UTF8.GetBytes(uri);
            await client.WriteAsync(bytes, cts.Token).ConfigureAwait(false);
            await client.FlushAsync(cts.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Никаких сообщений наружу — просто продолжаем запуск этой копии.
            return false;
        }
    }

    /// <summary>
    /// The null-conditional call makes this a no-op when nothing is subscribed.
    /// </summary>
    public void RaiseDeeplinkReceived(string uri) =>
        DeeplinkReceived?.Invoke(this, uri);

    #region Legacy: tt://import?...

    private async Task<DeeplinkImportResult?> ParseImportQueryAsync(Uri parsed, CancellationToken ct)
    {
        // ParseQueryString URL-decodes the values. When both config and url are present, config
        // wins, and with neither the method returns null.
        var query = HttpUtility.ParseQueryString(parsed.Query);
        var name = query["name"];

        string? rawToml = null;

        if (query["config"] is { } configParam)
        {
            // config=<Base64(URL-encoded или сырой TOML)>
            rawToml = Encoding.UTF8.GetString(Deeplink.Base64Url.Decode(configParam));
        }
        else if (query["url"] is { } remoteUrl)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, remoteUrl);
                using var resp = await _httpClient.SendAsync(req, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                rawToml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось загрузить TOML по URL {Url}", remoteUrl);
                // Network failures, non-success status codes from EnsureSuccessStatusCode and
                // timeouts all surface as InvalidOperationException, with the original exception
                // kept as inner.
                throw new InvalidOperationException("Не удалось загрузить конфиг по ссылке: " + ex.Message, ex);
            }
        }

        if (string.IsNullOrWhiteSpace(rawToml))
            return null;

        // A missing or blank name gives the profile name "imported".
        var profileName = string.IsNullOrWhiteSpace(name) ? "imported" : name;
        var parsedConfig = ConfigRepository.ParseToml(rawToml!, profileName);
        if (parsedConfig is null) return null;

        // The raw TOML text is returned alongside the parsed config.
        return new DeeplinkImportResult(parsedConfig, rawToml!);
    }

    #endregion

    #region Новый формат: TLV-стандарт (v4-семейство)

    /// <summary>
    /// The profile name falls back to the hostname. Http3 maps to Quic and every other protocol to
    /// Http2, and the endpoint is the first address in the payload.
    /// </summary>
    private static DeeplinkImportResult BuildFromTlvPayload(TtDeeplinkPayload payload)
    {
        var profileName = string.IsNullOrWhiteSpace(payload.Name) ? payload.Hostname : payload.Name;
        var transport = payload.UpstreamProtocol == TtUpstreamProtocol.Http3
            ? TransportProtocol.Quic
            : TransportProtocol.Http2;

        // Нативный профиль по умолчанию — TUN: дефолтный deeplink полностью туннелирует трафик.
        // SOCKS5 можно задать в редакторе профиля (он рисуется только для SOCKS5-режима).
        var config = new VpnConfig
        {
            Name = profileName,
            Endpoint = payload.Addresses[0],
            CredentialsFile = "",
            Transport = transport,
            TunMode = true,
            Socks5Port = null
        };

        var tomlSource = SerializeTomlFromPayload(payload);
        return new DeeplinkImportResult(config, tomlSource);
    }

    /// <summary>
    /// Writes vpn_mode and loglevel at the root and then an [endpoint] table. Every key written
    /// before the [listener.tun] header, dns_upstreams and anti_dpi included, therefore belongs to
    /// [endpoint] under TOML rules. custom_sni, client_random and certificate are written only when
    /// the payload has them.
    /// </summary>
    private static string SerializeTomlFromPayload(TtDeeplinkPayload payload)
    {
        var sb = new StringBuilder();

        sb.AppendLine("# Сгенерировано AlvaVik VPN из deeplink'а tt://");
        sb.AppendLine("vpn_mode = \"general\"");
        sb.AppendLine("loglevel = \"info\"");
        sb.AppendLine();
        sb.AppendLine("[endpoint]");
        sb.Append("hostname = ").AppendLine(EscapeBasic(payload.Hostname));
        sb.Append("addresses = [");
        for (var i = 0; i < payload.Addresses.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(EscapeBasic(payload.Addresses[i]));
        }
        sb.AppendLine("]");
        if (!string.IsNullOrEmpty(payload.CustomSni))
            sb.Append("custom_sni = ").AppendLine(EscapeBasic(payload.CustomSni));
        sb.Append("has_ipv6 = ").AppendLine(payload.HasIpv6 ? "true" : "false");
        sb.Append("username = ").AppendLine(EscapeBasic(payload.Username));
        sb.Append("password = ").AppendLine(EscapeBasic(payload.Password));
        if (!string.IsNullOrEmpty(payload.ClientRandomPrefix))
            sb.Append("client_random = ").AppendLine(EscapeBasic(payload.ClientRandomPrefix));
        sb.Append("skip_verification = ").AppendLine(payload.SkipVerification ? "true" : "false");
        if (payload.CertificateDer is { Length: > 0 })
        {
            // The DER certificate becomes multi-line PEM text, so it is written as a multiline
            // string.
            var pem = Deeplink.DerToPemConverter.Convert(payload.CertificateDer!);
            sb.Append("certificate = ").AppendLine(EscapeMultiline(pem));
        }
        sb.Append("upstream_protocol = ").AppendLine(EscapeBasic(
            payload.UpstreamProtocol == TtUpstreamProtocol.Http3 ? "http3" : "http2"));
        sb.Append("anti_dpi = ").AppendLine(payload.AntiDpi ? "true" : "false");

        // DNS-апстримы из ссылки; если их нет — берём дефолтные.
        var dns = payload.DnsUpstreams.Count > 0 ? payload.DnsUpstreams : ConfigRepository.DefaultDnsUpstreams;
        if (dns.Count > 0)
        {
            sb.Append("dns_upstreams = [");
            for (var i = 0; i < dns.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(EscapeBasic(dns[i]));
            }
            sb.AppendLine("]");
        }
        sb.AppendLine();
        sb.AppendLine("# По умолчанию берём TUN-режим — настроить SOCKS5 можно в редакторе профиля.");
        sb.AppendLine("# included_routes заворачивает в туннель весь IPv4 и публичный IPv6-трафик.");
        sb.AppendLine("[listener.tun]");
        sb.AppendLine("bound_if = \"\"");
        sb.AppendLine("adapter_name = \"\"");
        sb.Append("included_routes = [");
        for (var i = 0; i < ConfigRepository.DefaultIncludedRoutes.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(EscapeBasic(ConfigRepository.DefaultIncludedRoutes[i]));
        }
        sb.AppendLine("]");
        // Excluded routes go one per line with a trailing comma, which TOML arrays allow. An empty
        // default list still gives a valid empty array.
        sb.AppendLine("excluded_routes = [");
        foreach (var route in ConfigRepository.DefaultExcludedRoutes)
        {
            sb.Append("  ").Append(EscapeBasic(route)).AppendLine(",");
        }
        sb.AppendLine("]");
        sb.AppendLine("mtu_size = 1280");
        sb.AppendLine("change_system_dns = true");

        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again. Example: a"b\c becomes "a\"b\\c".
    /// </summary>
    private static string EscapeBasic(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Backslashes are doubled, and any run of three quotes has its third quote escaped so it
    /// cannot close the string early.
    /// </summary>
    private static string EscapeMultiline(string value)
    {
        // TOML multiline basic string — допускает кавычки и слэши как есть.
        var safe = value.Replace("\\", "\\\\").Replace("\"\"\"", "\"\"\\\"");
        // TOML drops a newline that follows the opening delimiter, so one is added to keep the
        // first PEM line intact. Example: "AB" becomes """\nAB\n""", which TOML reads as "AB\n".
        if (!safe.StartsWith('\n')) safe = "\n" + safe;
        if (!safe.EndsWith('\n')) safe += "\n";
        return "\"\"\"" + safe + "\"\"\"";
    }

    #endregion

    #region IPC pipe

    /// <summary>
    /// Each pass creates a fresh single-instance server, waits for one client, reads until the
    /// client closes, trims the text and raises the event for non-blank input. The server is
    /// disposed before the next pass begins.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var server = CreatePipeServer();
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // leaveOpen is set because the await using on the server already disposes the
                // stream.
                using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
                var line = (await reader.ReadToEndAsync(ct).ConfigureAwait(false)).Trim();

                if (!string.IsNullOrWhiteSpace(line))
                {
                    _logger.LogInformation("Deeplink received via pipe: {Uri}", line);
                    RaiseDeeplinkReceived(line);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation while waiting or reading ends the loop.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка в NamedPipe-сервере deeplink");
                // Other errors are followed by a 500 ms pause before the next attempt, so a
                // failure that keeps repeating does not spin. Cancellation during the pause also
                // ends the loop.
                try { await Task.Delay(500, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    private static NamedPipeServerStream CreatePipeServer()
    {
        // Only the Windows branch attaches an access rule; other systems get a plain asynchronous
        // server.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        return CreateWindowsPipeServer();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static NamedPipeServerStream CreateWindowsPipeServer()
    {
        // Доступ — только владельцу текущей учётной записи (правило по SID процесса).
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
        var security = new PipeSecurity();
        // The allow rule for the current user's SID is added only when a SID is available.
        if (sid is not null)
        {
            security.AddAccessRule(new PipeAccessRule(
                identity: sid,
                rights: PipeAccessRights.ReadWrite,
                type: System.Security.AccessControl.AccessControlType.Allow));
        }

        return NamedPipeServerStreamAcl.Create(
            pipeName: PipeName,
            direction: PipeDirection.In,
            maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Byte,
            options: PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: security);
    }

    #endregion

    #region AmneziaWG

    public AmneziaWgConfig? ParseAmneziaWgDeeplink(string uri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uri);
        uri = uri.Trim();

        if (!uri.StartsWith("awg://", StringComparison.OrdinalIgnoreCase))
            return null;

        var remainder = uri[("awg://".Length)..];
        if (remainder.StartsWith('?'))
            remainder = remainder[1..];

        if (string.IsNullOrWhiteSpace(remainder))
            return null;

        string decoded;
        try
        {
            var bytes = Deeplink.Base64Url.Decode(remainder);
            decoded = System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось декодировать awg:// deeplink");
            return null;
        }

        if (string.IsNullOrWhiteSpace(decoded))
            return null;

        // The profile name is "amnezia-" followed by a UTC timestamp in yyyyMMdd-HHmmss format, so
        // each import gets a new name.
        var name = $"amnezia-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        return AmneziaWgConfigRepository.Parse(decoded, name);
    }

    #endregion
}
