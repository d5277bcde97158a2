/*
 * Stores VPN profiles as one TOML file per profile in a configs folder under the app data
 * directory, and converts between that TOML and the VpnConfig and VpnProfileExtras models. The
 * instance methods map a profile name to a sanitised file path and read, write or delete that
 * file; LoadAllAsync and the two save methods take turns through one shared semaphore. ParseToml
 * and ExtractExtras read the basic and extended fields. Serialize writes a fresh document from a
 * VpnConfig, and ApplyVisualToRaw merges edited values into existing TOML while keeping keys it
 * does not manage. The default DNS, included-route and excluded-route lists fill gaps in both
 * writers.
 */
using Microsoft.Extensions.Logging;
using Tomlyn;
using Tomlyn.Model;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Core.Enums;
using TalleTia.Infrastructure.Services;
using TalleTia.Infrastructure.TomlSerialization;
using TalleTia.Infrastructure.Common;

namespace TalleTia.Infrastructure.Repositories;

/// <summary>
/// Keeps no profile data in memory, so every call reads or writes the disk; the semaphore is the
/// only state shared between calls.
/// </summary>
public sealed class ConfigRepository : IConfigRepository
{
    /// <summary>
    /// LoadAllAsync lists only files with this extension, and GetConfigFilePath appends it, so a
    /// profile name never includes it.
    /// </summary>
    private const string FileExtension = ".toml";
    private readonly ILogger<ConfigRepository> _logger;
    private readonly string _configsDir;
    /// <summary>
    /// One-slot semaphore that lets only one of LoadAllAsync, SaveAsync and SaveRawAsync work on
    /// the directory at a time; each releases it in a finally block, so a failed read or write
    /// cannot leave it held.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    /// <summary>
    /// DNS-over-HTTPS upstreams that Serialize writes into new documents, and that ApplyVisualToRaw
    /// writes when the endpoint has no list or only the plain-address form.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultDnsUpstreams = new[]
    {
        "https://1.1.1.1/dns-query",
        "https://8.8.8.8/dns-query"
    };

    /// <summary>
    /// Full-capture routes for TUN mode, one IPv4 prefix and one IPv6 prefix. They also replace an
    /// included list that holds only the IPv4 default route.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultIncludedRoutes = new[]
    {
        "0.0.0.0/0",
        "2000::/3"
    };

    /// <summary>
    /// Loopback, private, link-local and multicast ranges kept out of the tunnel.
    /// EnsureLocalExcludedRoutes appends them when the kill switch is on.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultExcludedRoutes = new[]
    {
        "0.0.0.0/8",
        "10.0.0.0/8",
        "127.0.0.0/8",
        "169.254.0.0/16",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "224.0.0.0/3",
        "::1/128",
        "fc00::/7",
        "fe80::/10"
    };

    public ConfigRepository(ILogger<ConfigRepository> logger)
    {
        _logger = logger;
        // The folder is created here so later reads can assume it exists. The save methods create
        // it again in case it was removed in the meantime.
        _configsDir = Path.Combine(SettingsService.GetAppDataDirectory(), "configs");
        Directory.CreateDirectory(_configsDir);
        FilePermissions.RestrictDirectoryToOwner(_configsDir);
    }

    public async Task<IReadOnlyList<VpnConfig>> LoadAllAsync(CancellationToken ct = default)
    {
        // The wait sits before the try, so a cancelled wait throws without reaching the finally,
        // and Release is never called for a slot that was not taken.
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_configsDir))
                return [];

            // Only top-level .toml files count; subfolders and other extensions are ignored.
            var files = Directory.EnumerateFiles(_configsDir, $"*{FileExtension}", SearchOption.TopDirectoryOnly);
            var result = new List<VpnConfig>();
            foreach (var path in files)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var toml = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
                    // The profile name is taken from the file name, which is the sanitised form. A
                    // name saved with invalid file characters therefore comes back with
                    // underscores in their place.
                    var name = Path.GetFileNameWithoutExtension(path);
                    var cfg = ParseToml(toml, name);
                    // ParseToml returns null for blank content, so empty files are left out
                    // without a warning.
                    if (cfg != null) result.Add(cfg);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One unreadable or malformed file is skipped so the rest of the list still
                    // loads; cancellation propagates.
                    _logger.LogWarning(ex, "Не удалось разобрать конфиг {Path}", path);
                }
            }
            return result;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task<VpnConfig?> LoadAsync(string name, CancellationToken ct = default)
    {
        // Unlike LoadAllAsync, a malformed file here lets the Tomlyn parse exception reach the
        // caller. A missing file gives null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var path = GetConfigFilePath(name);
        if (!File.Exists(path))
            return null;
        var toml = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        return ParseToml(toml, name);
    }

    public async Task<string?> LoadRawAsync(string name, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var path = GetConfigFilePath(name);
        if (!File.Exists(path))
            return null;
        // Returns the file text unparsed, for callers that work on the raw TOML.
        return await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
    }

    public async Task SaveAsync(VpnConfig config, CancellationToken ct = default)
    {
        // Arguments are checked before the semaphore is awaited, so a bad argument throws without
        // taking the slot.
        ArgumentNullException.ThrowIfNull(config);
        if (string.IsNullOrWhiteSpace(config.Name))
            throw new ArgumentException("Имя профиля не может быть пустым.", nameof(config));

        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_configsDir);
            // Overwrites any existing file with the same sanitised name, so two names that
            // sanitise alike share one file.
            var path = GetConfigFilePath(config.Name);
            var content = Serialize(config);
            await File.WriteAllTextAsync(path, content, ct).ConfigureAwait(false);
            FilePermissions.RestrictToOwner(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Stores the caller's text unchanged and without parsing it, so invalid TOML is saved and
    /// fails only when it is later read.
    /// </summary>
    public async Task SaveRawAsync(string name, string tomlContent, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(tomlContent);

        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_configsDir);
            var path = GetConfigFilePath(name);
            await File.WriteAllTextAsync(path, tomlContent, ct).ConfigureAwait(false);
            FilePermissions.RestrictToOwner(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Deleting a profile that has no file does
    /// nothing.
    /// </summary>
    public Task DeleteAsync(string name, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var path = GetConfigFilePath(name);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The name is sanitised and the extension appended; for example "a/b" becomes a_b.toml inside
    /// the configs folder.
    /// </summary>
    public string GetConfigFilePath(string name)
    {
        var safe = SanitizeFileName(name);
        return Path.Combine(_configsDir, $"{safe}{FileExtension}");
    }

    // ------------------- Парсинг / сериализация -------------------

    public static VpnConfig? ParseToml(string toml, string name)
    {
        // Reads only the basic fields. Blank text gives null, and invalid TOML throws from
        // Toml.ToModel. Any section that is missing leaves the defaults below: TUN on, HTTP/2
        // transport, empty endpoint and credentials, and no SOCKS port.
        if (string.IsNullOrWhiteSpace(toml))
            return null;

        var table = Toml.ToModel(toml);

        string endpoint = "";
        string? credentialsFile = "";
        bool tunMode = true;   // по умолчанию TUN — это дефолтный режим VPN
        int? socks5Port = null;
        var transport = TransportProtocol.Http2;

        if (table.TryGetValue("endpoint", out var ep) && ep is TomlTable epTable)
        {
            // Каждый список берём независимо: иначе мусор в addresses мешает hostname.
            var hostName = GetString(epTable, "hostname") ?? "";
            var addrs = epTable.TryGetValue("addresses", out var addrsObj)
                ? addrsObj as TomlArray
                : null;
            // Non-string entries are skipped and only the first string is kept. An address wins
            // over the hostname; for example addresses ["host:8443"] with hostname "host" gives
            // the endpoint "host:8443".
            var address = (addrs?.OfType<string>().ToArray() ?? [])
                .FirstOrDefault();
            endpoint = address ?? (string.IsNullOrEmpty(hostName) ? "" : hostName);
            var upstream = GetString(epTable, "upstream_protocol");
            // An unrecognised protocol name still falls back to HTTP/2 inside UpstreamToTransport.
            if (!string.IsNullOrEmpty(upstream))
                transport = UpstreamToTransport(upstream);
            credentialsFile = GetString(epTable, "credentials_file");
        }

        if (table.TryGetValue("listener", out var lst) && lst is TomlTable lstTable)
        {
            // A tun block wins when both tun and socks are present, and a listener with neither
            // keeps TUN mode.
            if (lstTable.ContainsKey("tun"))
                tunMode = true;
            else if (lstTable.TryGetValue("socks", out var socks) && socks is TomlTable socksTable)
            {
                tunMode = false;
                var addr = GetString(socksTable, "address");
                if (!string.IsNullOrEmpty(addr) && addr.Contains(':'))
                {
                    // Takes the text after the last colon, so "host:1080" gives 1080. A
                    // non-numeric tail leaves Socks5Port null while TUN mode stays off.
                    var portStr = addr[(addr.LastIndexOf(':') + 1)..];
                    if (int.TryParse(portStr, out var port))
                        socks5Port = port;
                }
            }
        }

        var protoMode = VpnProtocol.TrustTunnel;
        if (table.TryGetValue("protocol", out var protoObj) && protoObj is string protoStr)
        {
            // Matches the enum member name without regard to case; any unknown value keeps
            // TrustTunnel.
            if (Enum.TryParse<VpnProtocol>(protoStr, true, out var pm))
                protoMode = pm;
        }

        return new VpnConfig
        {
            Name = name,
            Protocol = protoMode,
            Endpoint = endpoint,
            CredentialsFile = credentialsFile ?? "",
            Transport = transport,
            TunMode = tunMode,
            Socks5Port = socks5Port
        };
    }

    /// <summary>Извлекает расширенные поля из TOML.</summary>
    public static VpnProfileExtras ExtractExtras(string toml)
    {
        // Never throws on bad input: blank or unparseable TOML gives default extras. A missing
        // endpoint or tun section makes its fields null, except SkipVerification and AntiDpi,
        // which read as false.
        if (string.IsNullOrWhiteSpace(toml))
            return new VpnProfileExtras();

        TomlTable table;
        try { table = Toml.ToModel(toml); }
        catch { return new VpnProfileExtras(); }

        var ep = table.TryGetValue("endpoint", out var epObj) && epObj is TomlTable t ? t : null;
        TomlTable? tun = null;
        if (table.TryGetValue("listener", out var lst) && lst is TomlTable lstT
            && lstT.TryGetValue("tun", out var tunObj) && tunObj is TomlTable tunT)
            tun = tunT;

        return new VpnProfileExtras
        {
            Hostname = ep != null ? GetString(ep, "hostname") : null,
            Addresses = ep != null ? ReadStringArray(ep, "addresses") : null,
            CustomSni = ep != null ? GetString(ep, "custom_sni") : null,
            HasIpv6 = ep != null && ep.TryGetValue("has_ipv6", out var h6) && h6 is bool h6b ? h6b : true,
            Username = ep != null ? GetString(ep, "username") : null,
            Password = ep != null ? GetString(ep, "password") : null,
            ClientRandom = ep != null ? GetString(ep, "client_random") : null,
            SkipVerification = ep != null && ep.TryGetValue("skip_verification", out var sv) && sv is bool svb && svb,
            Certificate = ep != null ? GetString(ep, "certificate") : null,
            AntiDpi = ep != null && ep.TryGetValue("anti_dpi", out var adpi) && adpi is bool adpib && adpib,
            DnsUpstreams = ep != null ? ReadStringArray(ep, "dns_upstreams") : null,
            BoundInterface = tun != null ? GetString(tun, "bound_if") : null,
            RoutingRules = ReadRoutingRules(table),
            VpnMode = ReadVpnMode(table),
            KillSwitchEnabled = ReadBool(table, "killswitch_enabled"),
            ExcludedRoutes = tun != null ? ReadStringArray(tun, "excluded_routes") : null,
            IncludedRoutes = tun != null ? NormalizeIncludedRoutes(ReadStringArray(tun, "included_routes")) : null,
            Exclusions = ReadStringArray(table, "exclusions")
        };
    }

    /// <summary>
    /// Case and surrounding spaces are ignored. Any other value, or a non-string, gives null, and
    /// ApplyVisualToRaw then keeps what the file already has.
    /// </summary>
    private static VpnMode? ReadVpnMode(TomlTable root)
    {
        if (!root.TryGetValue("vpn_mode", out var obj) || obj is not string raw)
            return null;
        return raw.Trim().ToLowerInvariant() switch
        {
            "selective" => VpnMode.Selective,
            "general" => VpnMode.General,
            _ => null
        };
    }

    /// <summary>
    /// Reads the [[rule]] tables. The action is Deny only for the exact string deny; anything else,
    /// including a missing action, is Allow. Cidr and prefix go through ToString, so non-string
    /// values are kept as text. An empty result gives null.
    /// </summary>
    private static IReadOnlyList<RoutingRule>? ReadRoutingRules(TomlTable root)
    {
        if (!root.TryGetValue("rule", out var obj) || obj is not TomlTableArray ruleArr)
            return null;

        var rules = new List<RoutingRule>();
        foreach (var item in ruleArr)
        {
            if (item is not TomlTable row)
                continue;
            var cidr = row.TryGetValue("cidr", out var c) ? c?.ToString() : null;
            var prefix = row.TryGetValue("client_random_prefix", out var p) ? p?.ToString() : null;
            var action = row.TryGetValue("action", out var a) && a?.ToString() == "deny"
                ? RuleAction.Deny
                : RuleAction.Allow;
            rules.Add(new RoutingRule { Cidr = cidr, ClientRandomPrefix = prefix, Action = action });
        }
        return rules.Count > 0 ? rules : null;
    }

    /// <summary>
    /// Drops non-string and blank entries and returns null when nothing is left, so a missing key
    /// and an empty array look the same. ApplyVisualToRaw treats that null as "keep or use
    /// defaults".
    /// </summary>
    private static IReadOnlyList<string>? ReadStringArray(TomlTable table, string key)
    {
        if (!table.TryGetValue(key, out var obj) || obj is not TomlArray arr)
            return null;
        var list = new List<string>();
        foreach (var item in arr)
        {
            if (item is string s && !string.IsNullOrWhiteSpace(s))
                list.Add(s);
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Null means the key is absent or not a boolean, which lets ApplyVisualToRaw leave
    /// killswitch_enabled untouched.
    /// </summary>
    private static bool? ReadBool(TomlTable table, string key)
    {
        if (table.TryGetValue(key, out var obj) && obj is bool b)
            return b;
        return null;
    }

    private static IReadOnlyList<string>? NormalizeIncludedRoutes(IReadOnlyList<string>? routes)
    {
        // Старые профили писали только 0.0.0.0/0 — без IPv6 в TUN нет IPv6; добиваем 2000::/3.
        if (routes is { Count: 1 } &&
            string.Equals(routes[0].Trim(), "0.0.0.0/0", StringComparison.Ordinal))
        {
            return DefaultIncludedRoutes;
        }

        return routes;
    }

    /// <summary>
    /// Merges the visual editor's values and the optional extras into the existing TOML instead of
    /// rebuilding it, so keys this code does not manage survive. Blank input starts from an empty
    /// table, while unparseable input falls back to Serialize(visual), which ignores extras. With
    /// extras null, most endpoint fields, rules, mode and kill switch stay as stored.
    /// </summary>
    public static string ApplyVisualToRaw(string currentToml, VpnConfig visual, VpnProfileExtras? extras = null)
    {
        TomlTable table;
        if (string.IsNullOrWhiteSpace(currentToml))
            table = new TomlTable();
        else
        {
            try { table = Toml.ToModel(currentToml); }
            catch { return Serialize(visual); }
        }

        var endpoint = table.TryGetValue("endpoint", out var ep) && ep is TomlTable epTable
            ? epTable
            : new TomlTable();
        // For a newly created endpoint table, this assignment adds it to the document; an existing
        // table is simply assigned back to itself.
        table["endpoint"] = endpoint;

        var (host, address) = SplitEndpoint(visual.Endpoint);
        var existingHostname = endpoint.TryGetValue("hostname", out var hostObj) ? hostObj as string : null;
        // Hostname precedence is a non-blank extras value, then the stored hostname, then the host
        // split from the visual endpoint. For example, endpoint "host:8443" with neither of the
        // first two set gives "host".
        var hostname = !string.IsNullOrWhiteSpace(extras?.Hostname)
            ? extras!.Hostname!
            : !string.IsNullOrEmpty(existingHostname)
                ? existingHostname!
                : host;
        if (!string.IsNullOrEmpty(hostname))
            endpoint["hostname"] = hostname;
        else if (endpoint.ContainsKey("hostname"))
            endpoint.Remove("hostname");

        // addresses is always rewritten. The extras list, trimmed with blanks dropped, takes
        // priority; otherwise the single visual address is used, and otherwise the array is empty.
        // A bare host becomes host:443 through SplitEndpoint.
        var addresses = new TomlArray();
        if (extras?.Addresses is { Count: > 0 } addrList)
        {
            foreach (var line in addrList)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    addresses.Add(line.Trim());
            }
        }
        else if (!string.IsNullOrEmpty(address))
        {
            addresses.Add(address);
        }
        endpoint["addresses"] = addresses;
        // upstream_protocol always follows the visual transport, so a stored alias such as quic is
        // written back as http3.
        endpoint["upstream_protocol"] = TransportToUpstream(visual.Transport);

        if (!string.IsNullOrEmpty(visual.CredentialsFile))
            endpoint["credentials_file"] = visual.CredentialsFile;
        else if (endpoint.ContainsKey("credentials_file"))
            endpoint.Remove("credentials_file");

        // When extras are present, each string field is set, or removed when empty, and the
        // booleans are always written. Extras must therefore carry the current values and not only
        // the changed ones.
        if (extras != null)
        {
            SetStringOrRemove(endpoint, "custom_sni", extras.CustomSni);
            endpoint["has_ipv6"] = extras.HasIpv6;
            SetStringOrRemove(endpoint, "username", extras.Username);
            SetStringOrRemove(endpoint, "password", extras.Password);
            SetStringOrRemove(endpoint, "client_random", extras.ClientRandom);
            endpoint["skip_verification"] = extras.SkipVerification;
            SetStringOrRemove(endpoint, "certificate", extras.Certificate);
            endpoint["anti_dpi"] = extras.AntiDpi;

            if (extras.DnsUpstreams is { Count: > 0 } dnsLines)
            {
                var dnsArr = new TomlArray();
                foreach (var line in dnsLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        dnsArr.Add(line.Trim());
                }
                endpoint["dns_upstreams"] = dnsArr;
            }
            else if (endpoint.ContainsKey("dns_upstreams"))
            {
                endpoint.Remove("dns_upstreams");
            }

            // A non-null but empty DNS list removes the key and gets no defaults, because this
            // step runs only when DnsUpstreams is null. A null list keeps the stored value unless
            // it is missing, empty or in the plain-address form.
            if (extras.DnsUpstreams is null && ShouldUseDefaultDnsUpstreams(endpoint))
                endpoint["dns_upstreams"] = ToTomlArray(DefaultDnsUpstreams);
        }
        else if (ShouldUseDefaultDnsUpstreams(endpoint))
        {
            endpoint["dns_upstreams"] = ToTomlArray(DefaultDnsUpstreams);
        }

        var listener = table.TryGetValue("listener", out var lst) && lst is TomlTable lstTable
            ? lstTable
            : null;
        // The existing tun and socks tables are reused below so their other keys survive, but only
        // the one that matches the visual mode goes into the new listener.
        var tun = listener?.TryGetValue("tun", out var tunObj) == true && tunObj is TomlTable tunExisting
            ? tunExisting
            : null;
        var socks = listener?.TryGetValue("socks", out var socksObj) == true && socksObj is TomlTable socksExisting
            ? socksExisting
            : null;

        // Пересобираем listener с нуля — иначе устаревший блок tun/socks может
        // остаться в таблице и TOML потом отдал бы не тот режим.
        var newListener = new TomlTable();
        if (visual.TunMode)
        {
            var tunTable = tun ?? new TomlTable();
            // bound_if is overwritten only when extras carry a value. Otherwise an empty value is
            // added if the key is absent, the same way adapter_name is handled below.
            if (extras?.BoundInterface != null)
                tunTable["bound_if"] = extras.BoundInterface.Trim();
            else
                SetIfMissing(tunTable, "bound_if", "");
            SetIfMissing(tunTable, "adapter_name", "");
            if (extras?.IncludedRoutes != null)
                tunTable["included_routes"] = ToTomlArray(extras.IncludedRoutes);
            else if (ShouldUseDefaultIncludedRoutes(tunTable))
                tunTable["included_routes"] = ToTomlArray(DefaultIncludedRoutes);
            var excludedRoutes = extras?.ExcludedRoutes;
            // With the kill switch on, the local ranges are always appended after the caller's
            // routes, even when extras carry no excluded list. For example, null routes give
            // exactly DefaultExcludedRoutes.
            if (extras is { KillSwitchEnabled: true })
            {
                excludedRoutes = EnsureLocalExcludedRoutes(excludedRoutes);
            }

            // Without a list, the stored excluded routes are kept unless the key is missing or
            // holds an empty array.
            if (excludedRoutes != null)
                tunTable["excluded_routes"] = ToTomlArray(excludedRoutes);
            else if (IsMissingOrEmptyArray(tunTable, "excluded_routes"))
                tunTable["excluded_routes"] = ToTomlArray(DefaultExcludedRoutes);
            // The MTU is stored as a long because Tomlyn models TOML integers as 64-bit values.
            SetIfMissing(tunTable, "mtu_size", 1280L);
            SetIfMissing(tunTable, "change_system_dns", true);
            newListener["tun"] = tunTable;
        }
        else
        {
            // SOCKS always listens on loopback, with the port defaulting to 1080. The address key
            // is replaced even in a reused table.
            var sp = visual.Socks5Port ?? 1080;
            var socksTable = socks ?? new TomlTable();
            socksTable["address"] = $"127.0.0.1:{sp}";
            newListener["socks"] = socksTable;
        }
        table["listener"] = newListener;

        // Stored [[rule]] entries survive when extras carry no rule list (null); a non-null empty
        // list removes them.
        if (extras?.RoutingRules is { Count: 0 })
        {
            table.Remove("rule");
        }
        else if (extras?.RoutingRules is { Count: > 0 } rules)
        {
            // Each rule row is rebuilt: blank cidr or prefix values are left out, and action is
            // always written.
            var ruleArr = new TomlTableArray();
            foreach (var r in rules)
            {
                var row = new TomlTable();
                if (!string.IsNullOrWhiteSpace(r.Cidr))
                    row["cidr"] = r.Cidr;
                if (!string.IsNullOrWhiteSpace(r.ClientRandomPrefix))
                    row["client_random_prefix"] = r.ClientRandomPrefix;
                row["action"] = r.Action == RuleAction.Deny ? "deny" : "allow";
                ruleArr.Add(row);
            }
            table["rule"] = ruleArr;
        }

        // A mode carried by extras is written. Otherwise a stored mode stays, and a missing one
        // becomes general.
        var vpnMode = extras?.VpnMode;
        if (vpnMode is not null)
            table["vpn_mode"] = vpnMode == VpnMode.Selective ? "selective" : "general";
        else if (!table.ContainsKey("vpn_mode"))
            table["vpn_mode"] = "general";

        // killswitch_enabled and exclusions change only when extras carry a value; null leaves any
        // stored value in place.
        var ks = extras?.KillSwitchEnabled;
        if (ks is not null)
            table["killswitch_enabled"] = ks.Value;

        if (extras?.Exclusions is not null)
            table["exclusions"] = ToTomlArray(extras.Exclusions);

        // loglevel is only filled in when missing and is never overwritten.
        if (!table.ContainsKey("loglevel"))
            table["loglevel"] = "info";

        return TomlSectionSerializer.Serialize(table);
    }

    /// <summary>
    /// Trims each entry and drops blanks, so a list of only blank entries becomes an empty array.
    /// </summary>
    private static TomlArray ToTomlArray(IReadOnlyList<string> source)
    {
        var arr = new TomlArray();
        foreach (var item in source)
        {
            if (!string.IsNullOrWhiteSpace(item))
                arr.Add(item.Trim());
        }
        return arr;
    }

    /// <summary>
    /// True when the key is absent or holds an empty array; a non-array value counts as present.
    /// </summary>
    private static bool IsMissingOrEmptyArray(TomlTable table, string key)
    {
        if (!table.TryGetValue(key, out var value))
            return true;
        return value is TomlArray arr && arr.Count == 0;
    }

    private static bool ShouldUseDefaultIncludedRoutes(TomlTable tun)
    {
        // An existing value that is not an array fails both checks and is left alone.
        if (IsMissingOrEmptyArray(tun, "included_routes"))
            return true;
        // Только 0.0.0.0/0 без IPv6 — обновляем старый профиль до полного захвата.
        if (tun.TryGetValue("included_routes", out var value)
            && value is TomlArray arr
            && arr.Count == 1
            && arr[0] is string s)
        {
            return string.Equals(s.Trim(), "0.0.0.0/0", StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Adds the caller's routes first, then the defaults, trimming each and skipping blanks.
    /// Duplicates are dropped without regard to case, so a caller entry equal to a default keeps
    /// its position and the default is not added again.
    /// </summary>
    private static IReadOnlyList<string> EnsureLocalExcludedRoutes(IReadOnlyList<string>? routes)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (routes is not null)
        {
            foreach (var route in routes)
                AddRoute(route);
        }

        foreach (var route in DefaultExcludedRoutes)
            AddRoute(route);

        return result;

        void AddRoute(string? route)
        {
            if (string.IsNullOrWhiteSpace(route))
                return;
            var normalized = route.Trim();
            if (seen.Add(normalized))
                result.Add(normalized);
        }
    }

    /// <summary>
    /// Defaults replace a missing or empty list, and also the plain-address form.
    /// </summary>
    private static bool ShouldUseDefaultDnsUpstreams(TomlTable endpoint)
    {
        return IsMissingOrEmptyArray(endpoint, "dns_upstreams") || IsLegacyPlainDnsUpstreams(endpoint);
    }

    /// <summary>
    /// True only when the list is non-empty and every trimmed entry is one of the two bare
    /// addresses checked below. Any other entry, or a non-string, keeps the list as it is.
    /// </summary>
    private static bool IsLegacyPlainDnsUpstreams(TomlTable endpoint)
    {
        if (!endpoint.TryGetValue("dns_upstreams", out var value) || value is not TomlArray arr || arr.Count == 0)
            return false;

        foreach (var item in arr)
        {
            if (item is not string line)
                return false;

            var normalized = line.Trim();
            if (normalized is not ("1.1.1.1" or "8.8.8.8"))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Writes a complete new document by hand rather than through Tomlyn, always with general mode,
    /// the kill switch off, the default DNS upstreams and, for TUN, the default route lists. The
    /// protocol is written in lower case, which ParseToml accepts because its enum match ignores
    /// case.
    /// </summary>
    public static string Serialize(VpnConfig config)
    {
        using var sw = new StringWriter();
        sw.WriteLine("# Сгенерировано AlvaVik VPN");
        sw.WriteLine($"protocol = \"{config.Protocol.ToString().ToLowerInvariant()}\"");
        sw.WriteLine("vpn_mode = \"general\"");
        sw.WriteLine("killswitch_enabled = false");
        sw.WriteLine("loglevel = \"info\"");
        sw.WriteLine();

        // The hostname is the part before the last colon, and the address keeps the port, so a
        // bare host gets :443 appended.
        var (host, address) = SplitEndpoint(config.Endpoint);
        sw.WriteLine("[endpoint]");
        sw.WriteLine($"hostname = \"{Escape(host)}\"");
        sw.Write("addresses = [");
        if (!string.IsNullOrEmpty(address))
            sw.Write($"\"{Escape(address)}\"");
        sw.WriteLine("]");
        sw.WriteLine($"upstream_protocol = \"{TransportToUpstream(config.Transport)}\"");
        // credentials_file is left out when empty, and ParseToml reads that back as an empty
        // string.
        if (!string.IsNullOrEmpty(config.CredentialsFile))
            sw.WriteLine($"credentials_file = \"{Escape(config.CredentialsFile)}\"");
        sw.Write("dns_upstreams = [");
        for (int i = 0; i < DefaultDnsUpstreams.Count; i++)
        {
            if (i > 0) sw.Write(", ");
            sw.Write($"\"{Escape(DefaultDnsUpstreams[i])}\"");
        }
        sw.WriteLine("]");
        sw.WriteLine();

        if (config.TunMode)
        {
            sw.WriteLine("[listener.tun]");
            sw.WriteLine("bound_if = \"\"");
            sw.WriteLine("adapter_name = \"\"");
            WriteStringArray(sw, "included_routes", DefaultIncludedRoutes);
            // Excluded routes are written one per line with a trailing comma, which TOML arrays
            // allow.
            sw.WriteLine("excluded_routes = [");
            foreach (var excl in DefaultExcludedRoutes)
                sw.WriteLine($"  \"{excl}\",");
            sw.WriteLine("]");
            sw.WriteLine("mtu_size = 1280");
            sw.WriteLine("change_system_dns = true");
        }
        else
        {
            var socksPort = config.Socks5Port ?? 1080;
            sw.WriteLine("[listener.socks]");
            sw.WriteLine($"address = \"127.0.0.1:{socksPort}\"");
        }

        return sw.ToString();
    }

    /// <summary>
    /// Writes key = ["a", "b"] on a single line, escaping each value with Escape.
    /// </summary>
    private static void WriteStringArray(StringWriter writer, string key, IReadOnlyList<string> values)
    {
        writer.Write(key);
        writer.Write(" = [");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) writer.Write(", ");
            writer.Write('"');
            writer.Write(Escape(values[i]));
            writer.Write('"');
        }
        writer.WriteLine("]");
    }

    /// <summary>
    /// Splits at the last colon: "host:8443" gives ("host", "host:8443") and "host" gives ("host",
    /// "host:443"). Blank input gives two empty strings.
    /// </summary>
    private static (string host, string address) SplitEndpoint(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return ("", "");
        if (endpoint.Contains(':'))
        {
            var idx = endpoint.LastIndexOf(':');
            return (endpoint[..idx], endpoint);
        }

        return (endpoint, $"{endpoint}:443");
    }

    /// <summary>
    /// Returns null for a missing key or a non-string value, so a number stored where text is
    /// expected reads as absent.
    /// </summary>
    private static string? GetString(TomlTable table, string key)
    {
        return table.TryGetValue(key, out var v) && v is string s ? s : null;
    }

    /// <summary>
    /// Null or empty removes the key, so the file never holds an empty string for it.
    /// </summary>
    private static void SetStringOrRemove(TomlTable table, string key, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            if (table.ContainsKey(key))
                table.Remove(key);
        }
        else
        {
            table[key] = value;
        }
    }

    private static void SetIfMissing(TomlTable table, string key, object value)
    {
        if (!table.ContainsKey(key))
            table[key] = value;
    }

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added in front of quotes are not
    /// doubled a second time.
    /// </summary>
    private static string Escape(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Accepts several spellings per protocol, ignoring case, and maps unknown values to HTTP/2.
    /// Reading quic and writing it back through TransportToUpstream yields http3.
    /// </summary>
    private static TransportProtocol UpstreamToTransport(string upstream)
    {
        return upstream.ToLowerInvariant() switch
        {
            "http1" or "http/1.1" or "http1.1" => TransportProtocol.Http1,
            "http2" or "h2" or "http/2" => TransportProtocol.Http2,
            "http3" or "quic" => TransportProtocol.Quic,
            _ => TransportProtocol.Http2
        };
    }

    /// <summary>
    /// Writes the first spelling of each group that UpstreamToTransport accepts, so every value
    /// this method writes reads back as the same protocol.
    /// </summary>
    private static string TransportToUpstream(TransportProtocol transport)
    {
        return transport switch
        {
            TransportProtocol.Http1 => "http1",
            TransportProtocol.Http2 => "http2",
            TransportProtocol.Quic => "http3",
            _ => "http2"
        };
    }

    /// <summary>
    /// Replaces each character the platform rejects in file names with an underscore. That set
    /// depends on the operating system, so one name can map to different file names on different
    /// platforms.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        }
        return sb.ToString();
    }

}
