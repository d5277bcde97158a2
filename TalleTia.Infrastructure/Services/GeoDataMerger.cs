/*
 * Adds CIDRs and domains expanded from geoip and geosite category files to a profile's TOML
 * without removing any existing entry. Merge first collects additions through the two reader
 * interfaces, skipping missing files, blank categories and categories whose read throws, and only
 * then parses the TOML with Tomlyn. GeoIP CIDRs go into included_routes or excluded_routes of
 * [listener.tun], and geosite domains into the root exclusions array, each through a
 * case-insensitive deduplicating append. The original string comes back untouched when nothing new
 * would be written or the TOML cannot be parsed; otherwise the whole model is serialized again.
 */
using System.IO;
using Tomlyn;
using Tomlyn.Model;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// Реализация <see cref="IGeoDataMerger"/>: разворачивает категории из geoip.dat /
/// geosite.dat через <see cref="IGeoIpReader"/> / <see cref="IGeoSiteReader"/>
/// и добавляет их CIDR/домены в TOML профиля к уже имеющимся спискам.
/// Сервис работает аддитивно — существующие записи не замещаются.
/// </summary>
/// <remarks>
/// Контракт: никогда не бросает наружу исключения чтения/парсинга — при проблемах
/// логирует warning и возвращает TOML без соответствующих дополнений. Краш при
/// подключении из-за корраптнутого .dat недопустим, поэтому ошибки откатываются
/// к исходному TOML.
/// </remarks>
public sealed class GeoDataMerger : IGeoDataMerger
{
    private readonly IGeoIpReader _geoIpReader;
    private readonly IGeoSiteReader _geoSiteReader;
    private readonly ILogger<GeoDataMerger> _logger;

    public GeoDataMerger(
        IGeoIpReader geoIpReader,
        IGeoSiteReader geoSiteReader,
        ILogger<GeoDataMerger> logger)
    {
        _geoIpReader = geoIpReader;
        _geoSiteReader = geoSiteReader;
        _logger = logger;
    }

    public string Merge(string rawToml, GeoDataSelection selection)
    {
        if (string.IsNullOrWhiteSpace(rawToml))
            return rawToml;

        if (selection is null)
            return rawToml;

        // Collection comes before parsing, so a selection that yields nothing never touches the
        // TOML.
        var excludedIpAdditions = new List<string>();
        var includedIpAdditions = new List<string>();
        var domainAdditions = new List<string>();

        CollectGeoIp(selection.GeoIp, excludedIpAdditions, includedIpAdditions);
        CollectGeoSite(selection.GeoSite, domainAdditions);

        if (excludedIpAdditions.Count == 0
            && includedIpAdditions.Count == 0
            && domainAdditions.Count == 0)
        {
            // Ничего нового — возвращаем ровно исходную строку, чтобы форматирование
            // пользователя не перетиралось даже однобайтной пересборкой модели.
            return rawToml;
        }

        TomlTable model;
        try
        {
            model = Toml.ToModel(rawToml);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TOML профиля не парсится — geo merge пропущен");
            return rawToml;
        }

        var added = false;
        // Without [listener.tun] the IP additions are dropped, but domain additions are still
        // applied below.
        if (excludedIpAdditions.Count > 0 || includedIpAdditions.Count > 0)
        {
            if (TryGetTunTable(model, out var tun))
            {
                if (excludedIpAdditions.Count > 0)
                    added |= MergeIntoArray(tun, "excluded_routes", excludedIpAdditions);
                if (includedIpAdditions.Count > 0)
                    added |= MergeIntoArray(tun, "included_routes", includedIpAdditions);
            }
        }

        if (domainAdditions.Count > 0)
        {
            // Домены geosite дополняют корневой массив exclusions.
            added |= MergeIntoArray(model, "exclusions", domainAdditions);
        }

        // If every addition was a duplicate or blank, the original text is kept rather than
        // reserialized.
        if (!added)
            return rawToml;

        return TomlSerialization.TomlSectionSerializer.Serialize(model);
    }

    private void CollectGeoIp(
        GeoIpSelection? geoIp,
        List<string> excluded,
        List<string> included)
    {
        // A null selection, a blank path or an empty category list skips geoip entirely without a
        // log entry; only a missing file logs a warning.
        if (geoIp is null || string.IsNullOrWhiteSpace(geoIp.DatPath) || geoIp.Categories.Count == 0)
            return;

        if (!File.Exists(geoIp.DatPath))
        {
            _logger.LogWarning("geoip.dat не найден по пути {Path}, sidecar-категории будут проигнорированы", geoIp.DatPath);
            return;
        }

        foreach (var entry in geoIp.Categories)
        {
            if (string.IsNullOrWhiteSpace(entry.Category))
                continue;

            IReadOnlyList<string> cidrs;
            try
            {
                cidrs = _geoIpReader.GetCidrs(geoIp.DatPath, entry.Category);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Не удалось развернуть категорию geoip:{Category} из {Path}, пропускаю",
                    entry.Category, geoIp.DatPath);
                continue;
            }

            if (cidrs.Count == 0)
                continue;

            // Only the IncludedRoutes target goes to included; every other target value goes to
            // excluded.
            var bucket = entry.Target == GeoRouteTarget.IncludedRoutes ? included : excluded;
            // The same CIDR from several categories can pile up here; MergeIntoArray drops the
            // repeats later.
            bucket.AddRange(cidrs);
        }
    }

    private void CollectGeoSite(
        GeoSiteSelection? geoSite,
        List<string> exclusions)
    {
        if (geoSite is null || string.IsNullOrWhiteSpace(geoSite.DatPath) || geoSite.Categories.Count == 0)
            return;

        if (!File.Exists(geoSite.DatPath))
        {
            _logger.LogWarning("geosite.dat не найден по пути {Path}, sidecar-категории будут проигнорированы", geoSite.DatPath);
            return;
        }

        foreach (var entry in geoSite.Categories)
        {
            if (string.IsNullOrWhiteSpace(entry.Category))
                continue;

            IReadOnlyList<string> domains;
            try
            {
                domains = _geoSiteReader.GetDomains(geoSite.DatPath, entry.Category);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Не удалось развернуть категорию geosite:{Category} из {Path}, пропускаю",
                    entry.Category, geoSite.DatPath);
                continue;
            }

            if (domains.Count == 0)
                continue;

            // Domains from every category go into the same exclusions list in category order.
            exclusions.AddRange(domains);
        }
    }

    private bool TryGetTunTable(TomlTable root, out TomlTable tun)
    {
        // When the method returns false, tun is null and must not be used.
        tun = null!;

        // geoip merge применим только к TUN-режиму: без [listener.tun] пропускаем на DEBUG.
        if (!root.TryGetValue("listener", out var listenerObj) || listenerObj is not TomlTable listener)
        {
            _logger.LogDebug("В профиле нет [listener.*] — geoip merge применяется только к tun-режиму, пропускаю");
            return false;
        }

        if (!listener.TryGetValue("tun", out var tunObj) || tunObj is not TomlTable tunTable)
        {
            _logger.LogDebug("В профиле нет [listener.tun] (вероятно socks-режим) — geoip merge неприменим");
            return false;
        }

        tun = tunTable;
        return true;
    }

    /// <summary>
    /// Добавляет уникальные (case-insensitive) записи <paramref name="additions"/> в
    /// TOML-массив <paramref name="key"/> таблицы <paramref name="parent"/>.
    /// Существующий массив дополняется (не замещается), порядок элементов сохраняется,
    /// новые элементы нормализуются через <see cref="string.Trim()"/>. Если ключа нет —
    /// создаётся новый массив.
    /// </summary>
    private static bool MergeIntoArray(TomlTable parent, string key, IReadOnlyList<string> additions)
    {
        TomlArray existing;
        if (parent.TryGetValue(key, out var current) && current is TomlArray arr)
            existing = arr;
        else
            existing = new TomlArray();

        // Existing strings are trimmed before being added to seen. Non-string items stay in the
        // array but are never compared.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = existing.Count;
        foreach (var item in existing)
        {
            if (item is string s && !string.IsNullOrWhiteSpace(s))
                seen.Add(s.Trim());
        }

        foreach (var raw in additions)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var normalized = raw.Trim();
            if (!seen.Add(normalized))
                continue;

            existing.Add(normalized);
        }

        // This assignment attaches a newly created array. When the key was absent, it is written
        // even if nothing was appended.
        parent[key] = existing;
        return existing.Count > count;
    }
}
