/*
 * Checks a Velopack feed for a newer release, builds an UpdateInfo with a changelog, and later
 * downloads and applies the chosen release. CheckForUpdateAsync tries the primary feed URL and
 * then the fallback, both from GetFeedUrls. It keeps the first UpdateManager that answers in
 * _manager, keeps that feed's URL in _activeFeedUrl, and caches the found release in
 * _pendingByVersion. DownloadAndInstallAsync reuses that manager and cached release, or queries
 * the feed again when the cache has no entry. It records the target version in settings, then
 * hands control to Velopack to apply and restart. IsSuppressedAsync filters out user-skipped
 * versions and a release whose earlier apply did not take.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Sources;
using UpdateInfo = TalleTia.Core.Models.UpdateInfo;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// Обновления через Velopack, фид на собственном бэкенде с резервным адресом.
/// Diff-пакеты вместо полного установщика, silent apply.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly ISettingsService _settingsService;
    private readonly IEventRepository _eventRepository;
    private readonly ILogger<UpdateService> _logger;
    private readonly UpdatesOptions _options;
    private readonly HttpClient _http;
    private UpdateManager? _manager;
    private string? _activeFeedUrl;
    /// <summary>
    /// Releases found by checks, keyed by the version ToVersion parses from them, so
    /// DownloadAndInstallAsync can match UpdateInfo.Version to a Velopack release without another
    /// feed query.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Version, Velopack.UpdateInfo> _pendingByVersion = new();

    public UpdateService(
        ISettingsService settingsService,
        IEventRepository eventRepository,
        IOptions<UpdatesOptions> options,
        ILogger<UpdateService> logger)
    {
        _settingsService = settingsService;
        _eventRepository = eventRepository;
        _options = options.Value;
        _logger = logger;
        // In this class the client is only used for release-notes requests; the 30-second timeout
        // applies to each of those requests.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TalleTia-Windows-Updater/1.0");
    }

    public event EventHandler<UpdateInfo>? UpdateAvailable;

    /// <summary>
    /// Falls back from the entry assembly to the executing assembly and finally to 0.0.0. This
    /// value is compared with the feed's version in IsSuppressedAsync and bounds the release-notes
    /// range.
    /// </summary>
    public Version CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version
        ?? Assembly.GetExecutingAssembly().GetName().Version
        ?? new Version(0, 0, 0);

    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            var feedUrls = GetFeedUrls(_options);
            // An empty list means neither base URL is configured; the method returns before
            // LastUpdateCheck is written.
            if (feedUrls.Count == 0)
            {
                _logger.LogWarning("Updates:FeedBaseUrl не задан — обновления отключены.");
                return null;
            }

            // LastUpdateCheck is saved before any feed is contacted, so it is updated even when
            // every feed then fails.
            await UpdateLastCheckAsync(_settingsService, _logger, ct).ConfigureAwait(false);

            Velopack.UpdateInfo? velopack = null;
            foreach (var feedUrl in feedUrls)
            {
                try
                {
                    // Классический фид SimpleWebSource на собственном бэкенде;
                    // при недоступности пробуем следующий (резервный) адрес.
                    var source = new SimpleWebSource(feedUrl);
                    var manager = new UpdateManager(source, new UpdateOptions
                    {
                        AllowVersionDowngrade = false,
                    });
                    // A feed that answers with no update still becomes the active one: velopack
                    // stays null, the loop stops, and the fallback is not tried.
                    velopack = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
                    _manager = manager;
                    _activeFeedUrl = feedUrl;
                    _logger.LogInformation("Velopack feed active: {Url}", feedUrl);
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    _logger.LogDebug(ex, "Feed {Url} unavailable, trying fallback", feedUrl);
                }
            }

            // _manager is a field, so a manager kept from an earlier check or from
            // GetManagerOrNull keeps this non-null even if every feed failed now; velopack is then
            // null and the result is reported as no update.
            if (_manager is null)
            {
                _logger.LogWarning("Все фиды обновлений недоступны.");
                return null;
            }

            if (velopack is null)
            {
                _logger.LogDebug("No update available (current {Current})", CurrentVersion);
                return null;
            }

            // ToVersion drops any prerelease or build suffix, so "1.4.2-beta.3" becomes 1.4.2, and
            // that is the key used for the cache and for suppression.
            var remoteVersion = ToVersion(velopack.TargetFullRelease.Version.ToString());

            if (await IsSuppressedAsync(_settingsService, CurrentVersion, remoteVersion, _logger, ct).ConfigureAwait(false))
                return null;

            // Only releases that pass suppression are cached; a later check for the same version
            // replaces the earlier entry.
            _pendingByVersion[remoteVersion] = velopack;
            // Notes come from the feed that answered; BuildFeedUrl is used only if no feed URL was
            // recorded. When the versioned notes come back empty or blank, the notes embedded in
            // the Velopack assets are used instead.
            var changelogMarkdown = await TryDownloadVersionedReleaseNotesAsync(_http, _activeFeedUrl ?? BuildFeedUrl(), CurrentVersion, remoteVersion, _logger, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(changelogMarkdown))
            {
                changelogMarkdown = BuildVelopackChangelog(velopack);
            }

            // ReleaseNotes stays empty and DownloadUrl null because the text goes in
            // ChangelogMarkdown and the download runs through Velopack using the cached release.
            var info = new UpdateInfo(
                Version: remoteVersion,
                ReleaseNotes: string.Empty,
                ChangelogMarkdown: changelogMarkdown,
                DownloadUrl: null,
                AssetSize: velopack.TargetFullRelease.Size);

            _logger.LogInformation("Update available: {Version} (current {Current})",
                remoteVersion, CurrentVersion);

            await RecordEventAsync(AppEventType.UpdateAvailable, $"Доступна версия {remoteVersion}", ct)
                .ConfigureAwait(false);

            // A throwing subscriber is logged here, so it cannot reach the outer catch and turn a
            // found update into a null result.
            try { UpdateAvailable?.Invoke(this, info); }
            catch (Exception ex) { _logger.LogWarning(ex, "UpdateAvailable subscriber threw"); }

            return info;
        }
        catch (OperationCanceledException)
        {
            // Rethrowing lets callers such as the periodic worker stop on shutdown; every other
            // failure is logged and reported as null.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check for updates");
            return null;
        }
    }

    /// <summary>
    /// Правила пропуска версии (SkippedUpdateVersion) и защиты от цикла (LastAppliedUpdateVersion),
    /// общие для Windows и Linux.
    /// </summary>
    internal static async Task<bool> IsSuppressedAsync(ISettingsService settingsService, Version currentVersion,
        Version remoteVersion, ILogger logger, CancellationToken ct)
    {
        // A skip also hides every older release: with 2.1 skipped, 2.0.5 and 2.1 are suppressed
        // but 2.2 is offered. A blank or unparsable setting is ignored.
        var skipped = settingsService.Current.SkippedUpdateVersion;
        if (!string.IsNullOrWhiteSpace(skipped)
            && Version.TryParse(skipped, out var skippedVersion)
            && skippedVersion >= remoteVersion)
        {
            logger.LogInformation("Version {Version} is marked as skipped by user", remoteVersion);
            return true;
        }

        // Таблетка от цикла: если Velopack уже подготовил эту версию, но процесс снова стартовал
        // на старом семантическом номере, не спамим пользователя тем же релизом бесконечно.
        // Если UI всё-таки заново запросил установку той же версии, не блокируем её.
        var lastApplied = settingsService.Current.LastAppliedUpdateVersion;
        if (!string.IsNullOrWhiteSpace(lastApplied)
            && Version.TryParse(lastApplied, out var lastAppliedVersion))
        {
            // Same version already applied yet still running older means the apply did not
            // take; suppressing it stops offering it forever until the setting is cleared.
            if (lastAppliedVersion == remoteVersion && currentVersion < remoteVersion)
            {
                logger.LogWarning("Update {Remote} was already attempted but current version is still {Current} — update did not apply. Suppressing to avoid update loop. Reset LastAppliedUpdateVersion or reinstall manually.",
                    remoteVersion, currentVersion);
                return true;
            }

            // Once the running version has reached the recorded one, the marker is cleared so
            // later releases are judged afresh. With 1.5 recorded, 1.4 running and 1.6 offered,
            // neither branch runs: 1.6 is offered and the marker is kept.
            if (currentVersion >= lastAppliedVersion)
            {
                try
                {
                    // The settings object is changed in place and then saved; a failed save is
                    // only logged and the check still returns false.
                    var settingsToCleanup = settingsService.Current;
                    settingsToCleanup.LastAppliedUpdateVersion = null;
                    await settingsService.SaveAsync(settingsToCleanup, ct).ConfigureAwait(false);
                }
                catch (Exception cleanupEx)
                {
                    logger.LogDebug(cleanupEx, "Failed to clear LastAppliedUpdateVersion");
                }
            }
        }

        return false;
    }

    public async Task DownloadAndInstallAsync(
        UpdateInfo info,
        IProgress<DownloadProgress> progress,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(progress);

        // The manager is reused from the last check or built from the first feed URL whose
        // construction succeeds; null means neither worked.
        var manager = GetManagerOrNull()
            ?? throw new InvalidOperationException("Velopack не инициализирован: запуск из dev-сборки или приложение не установлено.");

        // Велопак-ассет, посчитанный на этапе проверки; если кэш пуст (напр. после рестарта), проверяем Velopack-фид повторно.
        if (!_pendingByVersion.TryGetValue(info.Version, out var velopack))
        {
            // The refetched release may be newer than info.Version. It is cached under its own
            // version and is the one downloaded and applied.
            var refreshed = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            velopack = refreshed ?? throw new InvalidOperationException(
                $"Обновление {info.Version} больше не доступно в фиде.");
            _pendingByVersion[ToVersion(velopack.TargetFullRelease.Version.ToString())] = velopack;
        }

        var totalBytes = velopack.TargetFullRelease.Size;
        var started = DateTime.UtcNow;
        await manager.DownloadUpdatesAsync(velopack, percent =>
        {
            // Velopack reports a percentage, so bytes are estimated from the full release size.
            // For example, 50,000,000 bytes at 40% gives 20,000,000, and the speed is that count
            // divided by the seconds since the start. A zero size reports zero bytes.
            var bytes = totalBytes > 0 ? (long)(totalBytes * percent / 100.0) : 0L;
            var elapsed = (DateTime.UtcNow - started).TotalSeconds;
            var speed = elapsed > 0 ? bytes / elapsed : 0;
            progress.Report(new DownloadProgress(bytes, totalBytes, speed));
        }, ct).ConfigureAwait(false);

        // The download call takes the token; this check covers a cancel right as it completes.
        ct.ThrowIfCancellationRequested();
        // A cancellation during the download or at the check above ends the method before this
        // event and before the settings change, so the marker is written only for a completed
        // download.
        await RecordEventAsync(AppEventType.UpdateInstalling, $"Применение обновления {info.Version}", ct)
            .ConfigureAwait(false);

        // Persist the version we're about to apply so the next CheckForUpdateAsync —
        // which may see the same Velopack release (BaseUrl stale, source caching, etc.)
        // — won't loop forever trying to re-download.
        try
        {
            var current = _settingsService.Current;
            // Written before applying, because ApplyUpdatesAndRestart ends the process and nothing
            // after it would run.
            // The version of the release being applied, which after a refetch may differ from
            // info.Version.
            current.LastAppliedUpdateVersion = ToVersion(velopack.TargetFullRelease.Version.ToString()).ToString();
            // A failed save is only logged; the apply still goes ahead without the loop guard used
            // by IsSuppressedAsync.
            await _settingsService.SaveAsync(current, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist LastAppliedUpdateVersion");
        }

        manager.ApplyUpdatesAndRestart(velopack);
    }

    /// <summary>
    /// Ленивый UpdateManager: в dev-режиме (метаданные Velopack не найдены) не инициализируется.
    /// </summary>
    private UpdateManager? GetManagerOrNull()
    {
        if (_manager is not null)
            return _manager;

        // Unlike CheckForUpdateAsync, this only constructs the manager and never queries the feed,
        // so it keeps the first URL whose construction does not throw.
        foreach (var feedUrl in GetFeedUrls(_options))
        {
            try
            {
                var source = new SimpleWebSource(feedUrl);
                _manager = new UpdateManager(source, new UpdateOptions
                {
                    AllowVersionDowngrade = false,
                });
                _activeFeedUrl = feedUrl;
                _logger.LogInformation("Velopack feed: {Url}", feedUrl);
                return _manager;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "UpdateManager init failed for {Url}", feedUrl);
            }
        }

        _logger.LogDebug("UpdateManager недоступен (вероятно, dev-режим)");
        return null;
    }

    internal static List<string> GetFeedUrls(UpdatesOptions options)
    {
        var urls = new List<string>();
        // A blank channel becomes "stable". For example, a base URL ending in "/updates/" on
        // Windows x64 gives ".../updates/stable/win-x64", with the trailing slash trimmed.
        var channel = string.IsNullOrWhiteSpace(options.Channel) ? "stable" : options.Channel.Trim();
        var runtimeIdentifier = GetRuntimeIdentifier();

        // The primary URL comes before the fallback, so the list holds zero, one or two entries in
        // the order callers try them.
        if (!string.IsNullOrWhiteSpace(options.FeedBaseUrl))
            urls.Add($"{options.FeedBaseUrl.TrimEnd('/')}/{channel}/{runtimeIdentifier}");

        if (!string.IsNullOrWhiteSpace(options.FeedBaseUrlFallback))
            urls.Add($"{options.FeedBaseUrlFallback.TrimEnd('/')}/{channel}/{runtimeIdentifier}");

        return urls;
    }

    internal static async Task<string> TryDownloadVersionedReleaseNotesAsync(
        HttpClient http,
        string feedUrl,
        Version currentVersion,
        Version remoteVersion,
        ILogger logger,
        CancellationToken ct)
    {
        try
        {
            // The index sits under the feed URL; ParseIndex picks the entries for the range
            // between the two versions, and an empty pick gives an empty result.
            var indexText = await http.GetStringAsync(feedUrl + "/release-notes/index.txt", ct).ConfigureAwait(false);
            var entries = ReleaseNotesHelper.ParseIndex(indexText, currentVersion, remoteVersion);
            if (entries.Count == 0)
                return string.Empty;

            var notes = new List<string>();
            foreach (var entry in entries)
            {
                using var response = await http.GetAsync(feedUrl + "/release-notes/" + entry.Tag + ".md", ct).ConfigureAwait(false);
                // A missing note file is skipped, so the other entries are still combined.
                if (!response.IsSuccessStatusCode)
                    continue;

                notes.Add(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            }

            return ReleaseNotesHelper.CombineMarkdown(notes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogDebug(ex, "Не удалось загрузить versioned release notes");
            return string.Empty;
        }
    }

    private static string BuildVelopackChangelog(Velopack.UpdateInfo updateInfo)
    {
        // The reversed comparer sorts the newest version first. Keying by version means a delta
        // and the full release of the same version keep a single note, the full release's, since
        // it is added last.
        var notesByVersion = new SortedDictionary<Version, string>(Comparer<Version>.Create((left, right) => right.CompareTo(left)));

        // A null delta list is treated as empty, so only the full release's notes are used.
        foreach (var delta in updateInfo.DeltasToTarget ?? Array.Empty<VelopackAsset>())
        {
            AddVelopackNotes(notesByVersion, delta);
        }

        AddVelopackNotes(notesByVersion, updateInfo.TargetFullRelease);
        return ReleaseNotesHelper.CombineMarkdown(notesByVersion.Values.ToArray());
    }

    private static void AddVelopackNotes(
        IDictionary<Version, string> notesByVersion,
        VelopackAsset asset)
    {
        if (string.IsNullOrWhiteSpace(asset.NotesMarkdown))
            return;

        notesByVersion[ToVersion(asset.Version.ToString())] = asset.NotesMarkdown;
    }

    private string BuildFeedUrl()
    {
        var runtimeIdentifier = GetRuntimeIdentifier();
        var channel = string.IsNullOrWhiteSpace(_options.Channel) ? "stable" : _options.Channel.Trim();
        return $"{_options.FeedBaseUrl.TrimEnd('/')}/{channel}/{runtimeIdentifier}";
    }

    private static string GetRuntimeIdentifier()
    {
        // Any architecture other than X64 and Arm64 is mapped to x64, so an x86 Windows process
        // asks for the win-x64 feed.
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => "x64",
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return $"win-{arch}";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return $"linux-{arch}";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return $"osx-{arch}";
        // An OS outside these three still gets a URL, prefixed "unknown-", which the feed is
        // unlikely to serve.
        return $"unknown-{arch}";
    }

    internal static Version ToVersion(string value)
    {
        // Only the text before the first '-' or '+' is parsed, and a failure gives 0.0.0.
        // Version.TryParse needs at least a major and minor part, so "5" also becomes 0.0.0.
        return Version.TryParse(value.Split('-', '+')[0], out var parsed)
            ? parsed
            : new Version(0, 0, 0);
    }

    internal static async Task UpdateLastCheckAsync(ISettingsService settingsService, ILogger logger, CancellationToken ct)
    {
        try
        {
            var current = settingsService.Current;
            current.LastUpdateCheck = DateTime.UtcNow;
            // Failures, a cancelled save included, are only logged, so a settings problem never
            // stops the check.
            await settingsService.SaveAsync(current, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to persist LastUpdateCheck");
        }
    }

    private Task RecordEventAsync(AppEventType type, string summary, CancellationToken ct)
        => RecordEventAsync(_eventRepository, _logger, type, summary, ct);

    /// <summary>
    /// Any exception from the event journal, a cancellation included, is logged at Debug and not
    /// rethrown, so recording never aborts a check or an install.
    /// </summary>
    internal static async Task RecordEventAsync(IEventRepository eventRepository, ILogger logger, AppEventType type, string summary, CancellationToken ct)
    {
        try
        {
            await eventRepository.InsertAsync(new AppEvent
            {
                Type = type,
                Summary = summary,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to record {Type} event", type);
        }
    }
}
