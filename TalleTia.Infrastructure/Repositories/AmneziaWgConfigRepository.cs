/*
 * Stores AmneziaWG tunnel profiles as one text file per profile inside a "configs" folder under
 * the application data directory, and converts between that file text and AmneziaWgConfig objects.
 * Every path is built by GetConfigFilePath, which rejects names that would resolve outside the
 * folder. Loading reads the file and passes it through Parse, which splits it with
 * ParseIniSections and fills defaults for missing keys. Saving renders the object with Serialize,
 * writes it and restricts the file to its owner. A single semaphore serializes the locked reads
 * and writes, so a load cannot see a half-written file from a concurrent save.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Services;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Repositories;

/// <summary>
/// Хранение конфигов AmneziaWG в виде .conf-файлов в %AppData%\TalleTia\configs\<name>.conf.
/// Формат — стандартный WireGuard INI, дополненный параметрами обфускации AmneziaWG (Jc, Jmin, Jmax,
/// S1, S2, H1-H4) в секции [Interface].
/// </summary>
public sealed partial class AmneziaWgConfigRepository : IAmneziaWgConfigRepository
{
    private const string FileExtension = ".conf";

    private readonly ILogger<AmneziaWgConfigRepository> _logger;
    /// <summary>
    /// Absolute folder holding the .conf files; the file name without its extension is the profile
    /// name.
    /// </summary>
    private readonly string _configsDir;
    /// <summary>
    /// Binary semaphore shared by LoadAllAsync, LoadAsync, SaveAsync and SaveRawAsync, so at most
    /// one of them touches the files at a time.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    /// <summary>
    /// Creates the folder if needed and restricts it to the owner before any load or save runs, so
    /// later calls can assume the directory exists.
    /// </summary>
    public AmneziaWgConfigRepository(ILogger<AmneziaWgConfigRepository> logger)
    {
        _logger = logger;
        _configsDir = Path.Combine(SettingsService.GetAppDataDirectory(), "configs");
        Directory.CreateDirectory(_configsDir);
        FilePermissions.RestrictDirectoryToOwner(_configsDir);
    }

    /// <summary>
    /// Returns every profile in the folder, in the order the file system enumerates them;
    /// subfolders are not searched.
    /// </summary>
    public async Task<IReadOnlyList<AmneziaWgConfig>> LoadAllAsync(CancellationToken ct = default)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_configsDir))
                return Array.Empty<AmneziaWgConfig>();

            var files = Directory.EnumerateFiles(_configsDir, $"*{FileExtension}", SearchOption.TopDirectoryOnly);
            var result = new List<AmneziaWgConfig>();

            foreach (var path in files)
            {
                // Cancellation is checked between files so a long listing stops promptly; the
                // exception filter below lets it propagate instead of being logged.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var content = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
                    var name = Path.GetFileNameWithoutExtension(path);
                    var cfg = Parse(content, name);
                    // Parse returns null for blank files, so empty .conf files are silently left
                    // out of the result.
                    if (cfg is not null)
                        result.Add(cfg);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A single unreadable or malformed file is logged and skipped, so one bad
                    // profile does not stop the rest from loading.
                    _logger.LogWarning(ex, "Не удалось разобрать конфиг AmneziaWG {Path}", path);
                }
            }

            return result;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task<AmneziaWgConfig?> LoadAsync(string name, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Name validation happens in GetConfigFilePath, which throws ArgumentException for names
        // that escape the folder.
        var path = GetConfigFilePath(name);
        if (!File.Exists(path))
            return null;

        // Под тем же локом, что и SaveAsync, чтобы не прочитать файл на середине записи.
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var content = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            return Parse(content, name);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Returns the file text unchanged, without parsing, which keeps comments and keys that Parse
    /// ignores.
    /// </summary>
    public async Task<string?> LoadRawAsync(string name, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var path = GetConfigFilePath(name);
        if (!File.Exists(path))
            return null;

        return await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
    }

    public async Task SaveAsync(AmneziaWgConfig config, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(config.Name);

        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = GetConfigFilePath(config.Name);
            // Serialize may perform a synchronous DNS lookup when BoundInterface is set, and it
            // runs while the lock is held.
            var content = Serialize(config);

            await File.WriteAllTextAsync(path, content, ct).ConfigureAwait(false);
            // Permissions are tightened after every write because the file holds the private key.
            FilePermissions.RestrictToOwner(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task SaveRawAsync(string name, string content, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = GetConfigFilePath(name);
            // The text is written exactly as given; nothing checks that it parses.
            await File.WriteAllTextAsync(path, content, ct).ConfigureAwait(false);
            FilePermissions.RestrictToOwner(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Completes synchronously; a missing file is not an error.
    /// </summary>
    public Task DeleteAsync(string name, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var path = GetConfigFilePath(name);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    public string GetConfigFilePath(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Name plus extension is joined to the folder, then both are normalized to absolute form
        // for comparison.
        var path = Path.Combine(_configsDir, name + FileExtension);

        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_configsDir));
        var parentDir = Path.GetDirectoryName(Path.GetFullPath(path));
        // The file must sit directly in the folder: "../x" resolves to the folder's parent and
        // "a/b" to a subfolder, and both throw. The comparison is ordinal, so it is
        // case-sensitive.
        if (!string.Equals(parentDir, baseDir, StringComparison.Ordinal))
            throw new ArgumentException("Недопустимое имя конфига.", nameof(name));

        return path;
    }

    /// <summary>
    /// Разбор .conf-файла (формат WireGuard + AmneziaWG-расширения).
    /// Извлекаются параметры обфускации AmneziaWG из секции [Interface].
    /// BoundInterface определяется из PostUp (`ip route ... dev X`). Если ничего не нашлось — пустая строка:
    /// конфиг используется по default-маршруту.
    /// </summary>
    public static AmneziaWgConfig? Parse(string content, string name)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        var sections = ParseIniSections(content);
        // Missing sections become empty dictionaries, so every lookup below falls back to its
        // default instead of failing.
        var iface = sections.GetValueOrDefault("Interface") ?? new Dictionary<string, string>();
        var peer = sections.GetValueOrDefault("Peer") ?? new Dictionary<string, string>();
        var awgLegacy = sections.GetValueOrDefault("AmneziaWG") ?? new Dictionary<string, string>();

        // BoundInterface берётся из PostUp-формата `ip route replace <host> dev <iface>`.
        var postUp = iface.GetValueOrDefault("PostUp");
        // Takes the first "dev X" token across all joined PostUp lines; "2>/dev/null" does not
        // match because no whitespace follows "dev".
        var boundInterface = ExtractBoundInterfaceFromPostUp(postUp);

        // Совместимость со старыми конфигами, где Jc/Jmin/Jmax писались в секции [AmneziaWG].
        string? GetObfuscationValue(string key)
            => iface.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)
                ? v
                : awgLegacy.TryGetValue(key, out var v2) ? v2 : null;

        int GetObfuscationInt(string key, int def)
            => int.TryParse(GetObfuscationValue(key), out var v) ? v : def;

        // Defaults for missing or non-numeric values: MTU 1280, Jc 4, Jmin 8, Jmax 28, S1 and S2
        // 0, H1 to H4 equal to 1 through 4, AllowedIPs all IPv4 and IPv6, keepalive 0.
        // PresharedKey stays null only when the key is absent.
        return new AmneziaWgConfig
        {
            Name = name,
            PrivateKey = iface.GetValueOrDefault("PrivateKey") ?? "",
            Address = iface.GetValueOrDefault("Address") ?? "",
            Dns = iface.GetValueOrDefault("DNS") ?? "",
            Mtu = int.TryParse(iface.GetValueOrDefault("MTU"), out var mtu) ? mtu : 1280,
            Jc = GetObfuscationInt("Jc", 4),
            Jmin = GetObfuscationInt("Jmin", 8),
            Jmax = GetObfuscationInt("Jmax", 28),
            S1 = GetObfuscationInt("S1", 0),
            S2 = GetObfuscationInt("S2", 0),
            H1 = GetObfuscationInt("H1", 1),
            H2 = GetObfuscationInt("H2", 2),
            H3 = GetObfuscationInt("H3", 3),
            H4 = GetObfuscationInt("H4", 4),
            BoundInterface = boundInterface,
            PeerPublicKey = peer.GetValueOrDefault("PublicKey") ?? "",
            PresharedKey = peer.TryGetValue("PresharedKey", out var psk) ? psk : null,
            Endpoint = peer.GetValueOrDefault("Endpoint") ?? "",
            AllowedIps = peer.GetValueOrDefault("AllowedIPs") ?? "0.0.0.0/0, ::/0",
            PersistentKeepalive = int.TryParse(peer.GetValueOrDefault("PersistentKeepalive"), out var pka) ? pka : 0
        };
    }

    /// <summary>
    /// Сериализация AmneziaWgConfig в стиле выходного формата:
    ///   - Поля Jc/Jmin/Jmax/S1/S2/H1-H4 пишутся в секции [Interface].
    ///   - Если задан BoundInterface, в PostUp пишется маршрут через привязанный интерфейс
    ///     (`ip route replace &lt;host-IP&gt; dev &lt;iface&gt;`) плюс PreDown cleanup.
    ///   - Если задан DNS, добавляются PostUp/PreDown-команды resolvectl.
    ///   - Endpoint может быть как хост:порт, так и IPv4:порт, [IPv6]:порт.
    /// </summary>
    public static string Serialize(AmneziaWgConfig config)
    {
        var sb = new StringBuilder();
        // Lines starting with '#' are skipped by ParseIniSections, so this header does not come
        // back on load.
        sb.AppendLine("# Сгенерировано AlvaVik VPN — AmneziaWG");
        sb.AppendLine();
        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {config.PrivateKey}");
        sb.AppendLine($"Address = {config.Address}");
        // DNS is omitted when blank; Parse then reads it back as an empty string.
        if (!string.IsNullOrWhiteSpace(config.Dns))
            sb.AppendLine($"DNS = {config.Dns}");
        sb.AppendLine($"MTU = {config.Mtu}");
        sb.AppendLine($"Jc = {config.Jc}");
        sb.AppendLine($"Jmin = {config.Jmin}");
        sb.AppendLine($"Jmax = {config.Jmax}");
        sb.AppendLine($"S1 = {config.S1}");
        sb.AppendLine($"S2 = {config.S2}");
        sb.AppendLine($"H1 = {config.H1}");
        sb.AppendLine($"H2 = {config.H2}");
        sb.AppendLine($"H3 = {config.H3}");
        sb.AppendLine($"H4 = {config.H4}");

        // The route lines are written only when the endpoint host yields an IP and the interface
        // name passes InterfaceNameRegex; otherwise no route is emitted and the saved file loads
        // back with an empty BoundInterface.
        if (!string.IsNullOrWhiteSpace(config.BoundInterface))
        {
            // Формат:
            //   PostUp = ip route replace <host-ip> dev <iface>
            // Без суффикса `%` — host route до адреса сервера. Имя хоста резолвится в IP, а имя
            // интерфейса пишется в команду, только если в нём нет символов оболочки.
            var host = ResolveHostAddress(ExtractHostFromEndpoint(config.Endpoint));
            if (!string.IsNullOrWhiteSpace(host) && InterfaceNameRegex().IsMatch(config.BoundInterface))
            {
                sb.AppendLine($"PostUp = ip route replace {host} dev {config.BoundInterface}");
                sb.AppendLine($"PreDown = ip route del {host} dev {config.BoundInterface} 2>/dev/null || true");
            }
        }

        // A DNS list containing characters outside DnsListRegex keeps its DNS line, but no
        // resolvectl commands are written.
        if (!string.IsNullOrWhiteSpace(config.Dns) && DnsListRegex().IsMatch(config.Dns))
        {
            // Список DNS попадает в команду оболочки, поэтому пишется, только если в нём нет её символов.
            // %i — имя интерфейса, которое подставляет awg-quick (оно короче имени профиля).
            sb.AppendLine($"PostUp = resolvectl dns %i {config.Dns} 2>/dev/null || true");
            sb.AppendLine($"PostUp = resolvectl domain %i ~. 2>/dev/null || true");
            sb.AppendLine($"PreDown = resolvectl revert %i 2>/dev/null || true");
        }

        sb.AppendLine();
        sb.AppendLine("[Peer]");
        sb.AppendLine($"PublicKey = {config.PeerPublicKey}");
        if (!string.IsNullOrWhiteSpace(config.PresharedKey))
            sb.AppendLine($"PresharedKey = {config.PresharedKey}");
        sb.AppendLine($"Endpoint = {config.Endpoint}");
        sb.AppendLine($"AllowedIPs = {config.AllowedIps}");
        // A keepalive of zero or less is left out, which Parse reads back as 0.
        if (config.PersistentKeepalive > 0)
            sb.AppendLine($"PersistentKeepalive = {config.PersistentKeepalive}");

        return sb.ToString();
    }

    /// <summary>
    /// Парсит INI-файл на секции. Каждая секция — Dictionary ключ → последнее значение.
    /// Для PostUp/PreDown, которые встречаются несколько раз, склеиваем через \n.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseIniSections(string content)
    {
        // Section and key names are matched case-insensitively, so "[interface]" and "privatekey"
        // are found by Parse.
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var currentSection = "";

        var lines = content.Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim().TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#') || line.StartsWith(';'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // A repeated section header reuses the existing dictionary, so keys from both
                // blocks merge.
                currentSection = line[1..^1];
                if (!result.ContainsKey(currentSection))
                    result[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            var eqIdx = line.IndexOf('=');
            // Lines before the first section, lines without '=', and lines starting with '=' are
            // ignored.
            if (eqIdx <= 0 || string.IsNullOrEmpty(currentSection))
                continue;

            var key = line[..eqIdx].Trim();
            // The split is at the first '=', so base64 padding survives: "PrivateKey = abc=" gives
            // key "PrivateKey" and value "abc=".
            var value = line[(eqIdx + 1)..].Trim();

            // PostUp/PreDown могут встречаться несколько раз — склеиваем через \n.
            if (result[currentSection].TryGetValue(key, out var existing) &&
                !string.IsNullOrWhiteSpace(existing) &&
                (key.Equals("PostUp", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("PreDown", StringComparison.OrdinalIgnoreCase)))
            {
                result[currentSection][key] = existing + "\n" + value;
            }
            else
            {
                // For ordinary keys a later line replaces the earlier one, so the last occurrence
                // wins.
                result[currentSection][key] = value;
            }
        }

        return result;
    }

    private static string ExtractBoundInterfaceFromPostUp(string? postUp)
    {
        if (string.IsNullOrWhiteSpace(postUp))
            return "";

        var match = InterfaceDevRegex().Match(postUp);
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// "[a::b]:51820" gives "a::b", "host:51820" gives "host", and an unbracketed "a::b:51820"
    /// loses only its last segment to give "a::b".
    /// </summary>
    private static string ExtractHostFromEndpoint(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return "";

        // [v6]:port или v6:port или v4:port или host:port
        if (endpoint.StartsWith('['))
        {
            var endBracket = endpoint.IndexOf(']');
            // An opening bracket without a closing one returns the whole endpoint unchanged.
            return endBracket > 0 ? endpoint[1..endBracket] : endpoint;
        }

        var lastColon = endpoint.LastIndexOf(':');
        return lastColon > 0 ? endpoint[..lastColon] : endpoint;
    }

    /// <summary>IP-адрес хоста; имя хоста резолвится через DNS, при ошибке — пустая строка.</summary>
    private static string ResolveHostAddress(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return "";
        // IP literals skip DNS and are re-rendered in the standard textual form of IPAddress.
        if (IPAddress.TryParse(host, out var address))
            return address.ToString();
        // Only the first resolved address is used; any lookup failure or empty result yields "",
        // which suppresses the route lines in Serialize.
        try { return Dns.GetHostAddresses(host).FirstOrDefault()?.ToString() ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Letters, digits, underscore, dot and hyphen only; \z forbids a trailing newline, which $
    /// would accept.
    /// </summary>
    [GeneratedRegex(@"^[\w.-]+\z")]
    private static partial Regex InterfaceNameRegex();

    [GeneratedRegex(@"^[\w.:, -]+\z")]
    private static partial Regex DnsListRegex();

    /// <summary>
    /// Captures the non-whitespace token after "dev", case-insensitively, anywhere in the text.
    /// </summary>
    [GeneratedRegex(@"dev\s+(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex InterfaceDevRegex();
}
