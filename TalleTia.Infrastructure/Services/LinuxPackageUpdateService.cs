using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// Обновления на Linux: тот же фид {FeedBaseUrl}/{channel}/{rid}, что у UpdateService, но .deb-пакет.
/// UpdateManager Velopack работает только в установленном приложении, поэтому индекс релизов
/// (releases.linux.json в формате Velopack) читается напрямую, а пакет ставится через dpkg -i.
/// </summary>
public sealed class LinuxPackageUpdateService : IUpdateService
{
    private readonly ISettingsService _settingsService;
    private readonly IEventRepository _eventRepository;
    private readonly UpdatesOptions _options;
    private readonly ILogger<LinuxPackageUpdateService> _logger;
    private readonly HttpClient _http;
    /// <summary>
    /// Filled by CheckForUpdateAsync and keyed by the remote version. DownloadAndInstallAsync reads
    /// the SHA256 from here; a version this instance never offered has no entry, and the hash
    /// comparison is then skipped.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Version, ReleaseAsset> _pendingByVersion = new();

    public LinuxPackageUpdateService(
        ISettingsService settingsService,
        IEventRepository eventRepository,
        IOptions<UpdatesOptions> options,
        ILogger<LinuxPackageUpdateService> logger)
    {
        _settingsService = settingsService;
        _eventRepository = eventRepository;
        _options = options.Value;
        _logger = logger;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TalleTia-Linux-Updater/1.0");
    }

    public event EventHandler<UpdateInfo>? UpdateAvailable;

    /// <summary>
    /// Tries the entry assembly first, then this assembly. With no version at all 0.0.0 is used, so
    /// every published package counts as newer.
    /// </summary>
    public Version CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version
        ?? Assembly.GetExecutingAssembly().GetName().Version
        ?? new Version(0, 0, 0);

    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            var feedUrls = UpdateService.GetFeedUrls(_options);
            if (feedUrls.Count == 0)
            {
                _logger.LogWarning("Updates:FeedBaseUrl не задан — обновления отключены.");
                return null;
            }

            // Stamped before any feed is tried, so the check time is saved even when every feed
            // fails.
            await UpdateService.UpdateLastCheckAsync(_settingsService, _logger, ct).ConfigureAwait(false);

            // Первый ответивший фид (основной, затем резервный) становится активным.
            ReleaseIndex? index = null;
            string? feed = null;
            foreach (var feedUrl in feedUrls)
            {
                // Any error moves on to the next feed, including an HttpClient timeout. An
                // OperationCanceledException while ct is cancelled propagates instead.
                try
                {
                    index = await _http.GetFromJsonAsync<ReleaseIndex>(feedUrl + "/releases.linux.json", ct).ConfigureAwait(false);
                    feed = feedUrl;
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    _logger.LogDebug(ex, "Feed {Url} unavailable, trying fallback", feedUrl);
                }
            }
            if (index is null || feed is null)
            {
                _logger.LogWarning("Все фиды обновлений недоступны.");
                return null;
            }

            var packages = (index.Assets ?? [])
                .Where(a => a.Type == "Full" && a.FileName?.EndsWith(".deb", StringComparison.OrdinalIgnoreCase) == true)
                .Select(a => (Asset: a, Version: UpdateService.ToVersion(a.Version ?? "")))
                .ToList();
            // For an empty list MaxBy throws on this value tuple; the outer catch turns that into
            // a warning and a null result.
            var newest = packages.MaxBy(p => p.Version);
            if (newest.Asset is null || newest.Version <= CurrentVersion)
            {
                _logger.LogDebug("No update available (current {Current})", CurrentVersion);
                return null;
            }

            var remoteVersion = newest.Version;
            if (await UpdateService.IsSuppressedAsync(_settingsService, CurrentVersion, remoteVersion, _logger, ct).ConfigureAwait(false))
                return null;

            var notes = await UpdateService.TryDownloadVersionedReleaseNotesAsync(_http, feed, CurrentVersion, remoteVersion, _logger, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(notes))
            {
                // Заметки из индекса: все версии от текущей (не включая) до новой, новые сверху.
                notes = ReleaseNotesHelper.CombineMarkdown(packages
                    .Where(p => p.Version > CurrentVersion && p.Version <= remoteVersion && !string.IsNullOrWhiteSpace(p.Asset.NotesMarkdown))
                    .OrderByDescending(p => p.Version)
                    .Select(p => p.Asset.NotesMarkdown!)
                    .ToArray());
            }

            // Stored before UpdateAvailable fires, so a subscriber can start the install at once
            // and still get the hash. A later check for the same version overwrites the entry.
            _pendingByVersion[remoteVersion] = newest.Asset;
            // The notes travel only in ChangelogMarkdown. The trailing slash keeps the file inside
            // the feed directory, giving {feed}/app.deb rather than replacing the feed's last
            // segment.
            var info = new UpdateInfo(
                Version: remoteVersion,
                ReleaseNotes: string.Empty,
                ChangelogMarkdown: notes,
                DownloadUrl: new Uri(new Uri(feed + "/"), newest.Asset.FileName).ToString(),
                AssetSize: newest.Asset.Size);

            _logger.LogInformation("Update available: {Version} (current {Current})", remoteVersion, CurrentVersion);
            await UpdateService.RecordEventAsync(_eventRepository, _logger, AppEventType.UpdateAvailable, $"Доступна версия {remoteVersion}", ct)
                .ConfigureAwait(false);

            // A throwing subscriber is only logged. The event is already recorded and the info is
            // still returned.
            try { UpdateAvailable?.Invoke(this, info); }
            catch (Exception ex) { _logger.LogWarning(ex, "UpdateAvailable subscriber threw"); }

            return info;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check for updates");
            return null;
        }
    }

    public async Task DownloadAndInstallAsync(UpdateInfo info, IProgress<DownloadProgress> progress, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(progress);
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            throw new InvalidOperationException("У обновления нет адреса пакета.");
        _pendingByVersion.TryGetValue(info.Version, out var asset);

        var dir = Path.Combine(Path.GetTempPath(), "TalleTia", "update");
        Directory.CreateDirectory(dir);
        // Named after the last URL segment. File.Create overwrites a package left there by an
        // earlier attempt.
        var package = Path.Combine(dir, Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));

        using (var response = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // Without Content-Length the size from the index is used, which is 0 when the index
            // gave none.
            var total = response.Content.Headers.ContentLength ?? info.AssetSize;
            var stopwatch = Stopwatch.StartNew();
            long downloaded = 0;
            var buffer = new byte[81920];
            await using var remote = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var local = File.Create(package);
            int read;
            while ((read = await remote.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await local.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                downloaded += read;
                var elapsed = stopwatch.Elapsed.TotalSeconds;
                // Speed is in bytes per second, so 8,388,608 bytes after 2 s gives 4,194,304. It
                // is 0 until time has elapsed.
                progress.Report(new DownloadProgress(downloaded, total, elapsed > 0 ? downloaded / elapsed : 0d));
            }
        }

        if (!string.IsNullOrWhiteSpace(asset?.SHA256))
        {
            await using var stream = File.OpenRead(package);
            // Convert.ToHexString yields upper-case hex, so the index value may use either case.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
            if (!string.Equals(hash, asset.SHA256, StringComparison.OrdinalIgnoreCase))
            {
                stream.Close();
                File.Delete(package);
                throw new InvalidOperationException($"SHA256 не совпадает. Ожидалось {asset.SHA256}, вычислено {hash}.");
            }
        }

        await UpdateService.RecordEventAsync(_eventRepository, _logger, AppEventType.UpdateInstalling, $"Применение обновления {info.Version}", ct)
            .ConfigureAwait(false);
        try
        {
            // Saved before dpkg runs and kept even if dpkg then fails. A failed save is only
            // logged and does not stop the install.
            var current = _settingsService.Current;
            current.LastAppliedUpdateVersion = info.Version.ToString();
            await _settingsService.SaveAsync(current, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist LastAppliedUpdateVersion");
        }

        // От root — dpkg напрямую, иначе через pkexec.
        var (exitCode, _, error) = LinuxSignaling.IsRoot()
            ? await Platform.LinuxPlatformService.RunAsync("dpkg", "-i", package).ConfigureAwait(false)
            : await Platform.LinuxPlatformService.RunAsync(
                LinuxSignaling.FindPkexec() ?? throw new InvalidOperationException("pkexec не найден: установить пакет нельзя."),
                "dpkg", "-i", package).ConfigureAwait(false);
        // UpdateInstalled is recorded only for exit code 0. The dpkg run is not given ct, so it
        // cannot be cancelled once started.
        if (exitCode != 0)
            throw new InvalidOperationException($"dpkg -i завершился с кодом {exitCode}: {error.Trim()}");

        await UpdateService.RecordEventAsync(_eventRepository, _logger, AppEventType.UpdateInstalled, $"Установлена версия {info.Version}", ct)
            .ConfigureAwait(false);
    }

    /// <summary>Индекс релизов Velopack: <c>{"Assets":[…]}</c>.</summary>
    private sealed class ReleaseIndex
    {
        public List<ReleaseAsset>? Assets { get; set; }
    }

    private sealed class ReleaseAsset
    {
        public string? Version { get; set; }
        public string? Type { get; set; }
        public string? FileName { get; set; }
        public string? SHA256 { get; set; }
        public long Size { get; set; }
        public string? NotesMarkdown { get; set; }
    }
}
