/*
 * Finds, downloads and installs the AmneziaWG command-line tools on Linux, delegating the general
 * work to an InstallerService instance it builds itself. DetectAsync searches for awg-quick
 * through the same candidate list that AmneziaWgService uses. GetReleasesAsync reads releases from
 * a configured owner/name repository. DownloadAsync picks the Linux archive for this CPU from a
 * chosen release. InstallAsync takes an archive path, such as the string DownloadAsync returns,
 * unpacks it and hands awg-quick and awg to the shared Unix install step.
 */
using System.Runtime.InteropServices;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Platform;
using Microsoft.Extensions.Logging;
using Octokit;
using CoreReleaseInfo = TalleTia.Core.Interfaces.ReleaseInfo;
using DownloadProgress = TalleTia.Core.Models.DownloadProgress;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// Поиск, загрузка и установка awg-quick и awg. Скачивание, проверка SHA256, распаковка и
/// установка через привилегированный хелпер — те же, что у InstallerService.
/// Публичный: InstallerViewModel вызывает его через dynamic.
/// </summary>
public sealed class AmneziaWgInstallerService : IAmneziaWgInstallerService
{
    /// <summary>
    /// After a configured path, this folder's awg-quick is the first fixed candidate that
    /// AwgQuickCandidates checks.
    /// </summary>
    private const string TargetDir = "/opt/amneziawg";

    private readonly InstallerService _installer;
    private readonly ISettingsService? _settings;
    /// <summary>
    /// Expected in the form owner/name; any other shape makes GetReleasesAsync return an empty
    /// list.
    /// </summary>
    private readonly string? _repository;

    public AmneziaWgInstallerService(
        IPlatformService platformService,
        ILogger<AmneziaWgInstallerService> logger,
        LinuxPrivilegedHelper? helper = null,
        IGitHubClient? gitHub = null,
        HttpClient? http = null,
        string? repository = null,
        ISettingsService? settings = null)
    {
        // The optional helper, GitHub client and HTTP client are passed straight through, so their
        // handling when null is decided by InstallerService.
        _installer = new InstallerService(platformService, new InstallerLogger(logger), helper, gitHub, http);
        _repository = repository;
        _settings = settings;
    }

    public async Task<DetectionResult> DetectAsync(CancellationToken ct = default)
    {
        // Settings are read on every call, so a changed AmneziaWgBinaryPath is picked up; without
        // settings, only the fixed folders and PATH are searched.
        var path = AmneziaWgService.AwgQuickCandidates(_settings?.Current.AmneziaWgBinaryPath).FirstOrDefault(File.Exists);
        if (path is null)
            return new DetectionResult(false);

        // Версию сообщает awg рядом с awg-quick (или из PATH).
        var awg = Path.Combine(Path.GetDirectoryName(path)!, "awg");
        var version = await _installer.TryGetVersionAsync(File.Exists(awg) ? awg : "awg", ct).ConfigureAwait(false);
        return new DetectionResult(true, path, version);
    }

    public async Task<IReadOnlyList<CoreReleaseInfo>> GetReleasesAsync(CancellationToken ct = default)
    {
        // Example: "owner/name" and " owner / name " both give two parts. "name", "a/b/c" and a
        // null repository give some other count, so no releases are requested.
        var parts = (_repository ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
            return Array.Empty<CoreReleaseInfo>();
        return await _installer.GetReleasesAsync(parts[0], parts[1], ct).ConfigureAwait(false);
    }

    public Task<string> DownloadAsync(CoreReleaseInfo release, IProgress<DownloadProgress> progress, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentNullException.ThrowIfNull(progress);

        // Linux: имя asset содержит linux и архитектуру (x86_64/amd64 или aarch64/arm64).
        string[] arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? ["aarch64", "arm64"] : ["x86_64", "amd64"];
        // The first asset in release order that is an archive, mentions linux and contains one of
        // the tokens wins. Case is ignored, so a name holding Linux and AMD64 matches on an x64
        // machine.
        var asset = release.Assets.FirstOrDefault(a => InstallerService.IsArchive(a.Name)
                && a.Name.Contains("linux", StringComparison.OrdinalIgnoreCase)
                && arch.Any(x => a.Name.Contains(x, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException($"В релизе {release.TagName} нет архива AmneziaWG для Linux/{RuntimeInformation.OSArchitecture}.");
        return _installer.DownloadAssetAsync(release, asset, progress, ct);
    }

    public async Task InstallAsync(string archivePath, CancellationToken ct = default)
    {
        // These checks run before anything is unpacked, so a blank path, a missing file or a
        // non-Linux system fails without extracting.
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        if (!File.Exists(archivePath))
            throw new FileNotFoundException("Архив для установки не найден.", archivePath);
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Установка AmneziaWG поддерживается только на Linux.");

        var stagingDir = await InstallerService.ExtractToStagingAsync(archivePath, ct).ConfigureAwait(false);
        // awg-quick and the extra name awg are handed to the shared Unix install step together
        // with TargetDir.
        await _installer.InstallUnixAsync(stagingDir, "awg-quick", TargetDir, ["awg"], ct).ConfigureAwait(false);
    }

    /// <summary>Журнал общего кода InstallerService пишется под категорией этого сервиса.</summary>
    private sealed class InstallerLogger(ILogger inner) : ILogger<InstallerService>
    {
        /// <summary>
        /// Each member forwards its arguments unchanged to the wrapped logger.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => inner.IsEnabled(logLevel);
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
