/*
 * Finds, downloads and installs a command-line client binary from GitHub releases. Detection
 * checks fixed per-OS install paths first, then each PATH directory. It returns the first file
 * that exists, plus the version parsed from that file's --version output. DownloadAsync takes a
 * release from GetReleasesAsync and picks the asset that matches the current OS and architecture.
 * It streams the asset to a temp folder while hashing it, and checks the hash against a published
 * .sha256 or checksums file when one exists. InstallAsync unpacks that archive into a fixed
 * staging folder and copies the binary's folder into place: through a privileged helper on Linux
 * and macOS, or directly or through an elevated cmd.exe on Windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TalleTia.Core.Models;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.Extensions.Logging;
using Octokit;
using CoreReleaseInfo = TalleTia.Core.Interfaces.ReleaseInfo;
using CoreReleaseAsset = TalleTia.Core.Interfaces.ReleaseAsset;
using TalleTia.Core.Interfaces;
using DownloadProgress = TalleTia.Core.Models.DownloadProgress;


namespace TalleTia.Infrastructure.Services;

/// <summary>
/// Поиск, загрузка и установка trusttunnel_client.
/// </summary>
public sealed class InstallerService : IInstallerService
{
    /// <summary>
    /// Windows locations, probed in this order before PATH. The first entry is also the folder
    /// InstallWindowsAsync copies into, so a fresh install is found on the next detection.
    /// </summary>
    private static readonly string[] WindowsBinaryPaths = new[]
    {
        @"C:\Program Files\TrustTunnel\trusttunnel_client.exe",
        @"C:\Program Files (x86)\TrustTunnel\trusttunnel_client.exe",
    };

    /// <summary>
    /// /opt/trusttunnel comes first, matching the targetDir that InstallAsync passes to
    /// InstallUnixAsync, so an installed copy is reported ahead of any in /usr/local/bin or
    /// /usr/bin.
    /// </summary>
    private static readonly string[] LinuxBinaryPaths = new[]
    {
        "/opt/trusttunnel/trusttunnel_client",
        "/usr/local/bin/trusttunnel_client",
        "/usr/bin/trusttunnel_client",
    };

    /// <summary>
    /// /usr/local/bin is checked before /opt/trusttunnel, although InstallAsync also installs into
    /// /opt/trusttunnel on macOS, so an existing /usr/local/bin copy is detected first.
    /// </summary>
    private static readonly string[] MacBinaryPaths = new[]
    {
        "/usr/local/bin/trusttunnel_client",
        "/opt/trusttunnel/trusttunnel_client",
    };

    /// <summary>
    /// Owner and repository used by the parameterless GetReleasesAsync overload.
    /// </summary>
    private const string GitHubOwner = "TrustTunnel";
    private const string GitHubRepo = "TrustTunnelClient";

    private readonly IGitHubClient _gitHub;
    private readonly IPlatformService _platformService;
    private readonly HttpClient _http;
    private readonly ILogger<InstallerService> _logger;

    /// <summary>
    /// The helper is optional; without it, InstallUnixAsync throws. The GitHub and HTTP clients are
    /// created here when not supplied.
    /// </summary>
    public InstallerService(IPlatformService platformService, ILogger<InstallerService> logger, Platform.LinuxPrivilegedHelper? helper = null, IGitHubClient? gitHub = null, HttpClient? http = null)
    {
        _platformService = platformService;
        _logger = logger;
        _helper = helper;
        // Octokit needs a product header value for every request; with no credentials set, its
        // calls are anonymous and fall under GitHub's lower anonymous rate limit.
        _gitHub = gitHub ?? new GitHubClient(new ProductHeaderValue("TalleTia-Desktop"));
        _http = http ?? CreateHttpClient();
    }

    public Task<DetectionResult> DetectAsync(CancellationToken ct = default)
    {
        // Task.Run moves the File.Exists probes and process start off the caller's thread; the
        // token can stop it before it starts and between candidates.
        return Task.Run(async () =>
        {
            foreach (var candidate in EnumerateCandidatePaths())
            {
                ct.ThrowIfCancellationRequested();
                // The first existing candidate wins even if its version cannot be read; the result
                // then reports found with a null version.
                if (File.Exists(candidate))
                {
                    var version = await TryGetVersionAsync(candidate, ct).ConfigureAwait(false);
                    return new DetectionResult(true, candidate, version);
                }
            }
            return new DetectionResult(false, null, null);
        }, ct);
    }

    public Task<IReadOnlyList<CoreReleaseInfo>> GetReleasesAsync(CancellationToken ct = default)
        => GetReleasesAsync(GitHubOwner, GitHubRepo, ct);

    /// <summary>Релизы любого репозитория; через это же AmneziaWgInstallerService.</summary>
    internal async Task<IReadOnlyList<CoreReleaseInfo>> GetReleasesAsync(string owner, string repo, CancellationToken ct)
    {
        var releases = await _gitHub.Repository.Release.GetAll(owner, repo).ConfigureAwait(false);
        // Only stable, published releases can be marked latest. If every release is a prerelease,
        // latestId stays null and nothing is flagged.
        var filtered = releases.Where(r => !r.Prerelease && !r.Draft);
        // Ordering uses PublishedAt, falling back to CreatedAt for releases that have no publish
        // time.
        var latestId = filtered.OrderByDescending(r => r.PublishedAt ?? r.CreatedAt).FirstOrDefault()?.Id;

        // The returned list keeps prereleases but drops drafts, newest first. For an older stable
        // release A and a newer prerelease B, the list is B, A, with only A flagged latest. Blank
        // names fall back to the tag, and a null body becomes empty.
        return releases
            .Where(r => !r.Draft)
            .OrderByDescending(r => r.PublishedAt ?? r.CreatedAt)
            .Select(r => new CoreReleaseInfo(
                r.TagName,
                string.IsNullOrWhiteSpace(r.Name) ? r.TagName : r.Name,
                r.Body ?? string.Empty,
                r.PublishedAt ?? r.CreatedAt,
                r.Id == latestId,
                r.Assets.Select(a => new CoreReleaseAsset(a.Name, a.BrowserDownloadUrl, a.Size)).ToArray()))
            .ToArray();
    }

    public async Task<string> DownloadAsync(CoreReleaseInfo release, IProgress<DownloadProgress> progress, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentNullException.ThrowIfNull(progress);

        // When no asset fits, the message names the tag and a label such as "Linux/Arm64".
        var asset = SelectAsset(release) ?? throw new InvalidOperationException($"В релизе {release.TagName} нет подходящего asset для {PlatformLabel()}.");
        return await DownloadAssetAsync(release, asset, progress, ct).ConfigureAwait(false);
    }

    /// <summary>Скачивание выбранного asset с прогрессом и проверкой SHA256.</summary>
    internal async Task<string> DownloadAssetAsync(CoreReleaseInfo release, CoreReleaseAsset asset, IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        // The folder is fixed and the file keeps the asset's name. File.Create truncates, so
        // downloading the same asset again overwrites the earlier file.
        var downloadDir = Path.Combine(Path.GetTempPath(), "TalleTia", "installer");
        Directory.CreateDirectory(downloadDir);
        var destination = Path.Combine(downloadDir, asset.Name);

        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks and
        // progress can be reported during the transfer. A non-success status throws before any
        // file is created.
        using var response = await _http.GetAsync(asset.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Content-Length is preferred; the asset size from the release listing is the fallback
        // total.
        var total = response.Content.Headers.ContentLength ?? asset.SizeBytes;
        using var sha256 = SHA256.Create();
        var stopwatch = Stopwatch.StartNew();
        long downloaded = 0;
        var buffer = new byte[81920];

        await using (var remote = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var local = File.Create(destination))
        {
            // Each chunk is written to disk and fed to the hash in the same order, so the hash
            // covers exactly the bytes on disk. Speed is the average since start: 5,000,000 bytes
            // after 2 s reports 2,500,000 bytes per second.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                if (read == 0) break;
                await local.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                sha256.TransformBlock(buffer, 0, read, null, 0);
                downloaded += read;
                var elapsed = stopwatch.Elapsed.TotalSeconds;
                var speed = elapsed > 0 ? downloaded / elapsed : 0d;
                progress.Report(new DownloadProgress(downloaded, total, speed));
            }
        }

        // An empty final block completes the incremental hash; Hash is only filled after this
        // call. Lowercase hex matches the form the extract helpers return.
        sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        var computedHash = Convert.ToHexString(sha256.Hash ?? Array.Empty<byte>()).ToLowerInvariant();
        _logger.LogInformation("Downloaded {Asset} ({Bytes} bytes), SHA256={Hash}", asset.Name, downloaded, computedHash);

        // Попытка верифицировать SHA256, если рядом есть .sha256 файл или checksums.txt в релизе
        var expectedHash = await TryFetchExpectedHashAsync(release, asset, ct).ConfigureAwait(false);
        if (expectedHash is not null)
        {
            // On a mismatch, the file is deleted (delete errors are swallowed) before throwing, so
            // no mismatched archive is returned. A matching hash and a missing checksum both
            // return the path; the missing case only logs a warning.
            if (!string.Equals(expectedHash, computedHash, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(destination); } catch { /* ignore */ }
                throw new InvalidOperationException($"SHA256 не совпадает. Ожидалось {expectedHash}, вычислено {computedHash}.");
            }
            _logger.LogInformation("SHA256 успешно верифицирован");
        }
        else
        {
            _logger.LogWarning("SHA256-чек-сумма в релизе не найдена, верификация пропущена");
        }

        return destination;
    }

    /// <summary>
    /// Validates the archive path, extracts it, then picks the copy routine by OS. Any other OS is
    /// rejected after extraction.
    /// </summary>
    public async Task InstallAsync(string archivePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException("Архив для установки не найден.", archivePath);
        }

        var stagingDir = await ExtractToStagingAsync(archivePath, ct).ConfigureAwait(false);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            await InstallWindowsAsync(stagingDir, ct).ConfigureAwait(false);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On Linux and macOS, the binary's folder goes to /opt/trusttunnel, and no extra files
            // are marked executable.
            await InstallUnixAsync(stagingDir, "trusttunnel_client", "/opt/trusttunnel", [], ct).ConfigureAwait(false);
        }
        else
        {
            throw new PlatformNotSupportedException("Установка TrustTunnel на этой ОС не поддерживается.");
        }
    }

    /// <summary>
    /// The staging folder is shared and wiped first, so files from an earlier extraction are not
    /// picked up. If the wipe fails, extraction writes over what remains. The token only prevents
    /// the extraction from starting.
    /// </summary>
    internal static async Task<string> ExtractToStagingAsync(string archivePath, CancellationToken ct)
    {
        var stagingDir = Path.Combine(Path.GetTempPath(), "TalleTia", "installer-stage");
        if (Directory.Exists(stagingDir))
        {
            try { Directory.Delete(stagingDir, recursive: true); } catch { /* ignore */ }
        }
        Directory.CreateDirectory(stagingDir);

        await Task.Run(() => ExtractArchive(archivePath, stagingDir), ct).ConfigureAwait(false);
        return stagingDir;
    }

    public Task InstallServiceAsync(string configPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        // Uses the same probe order as DetectAsync, so the service is registered with the binary
        // that detection would report.
        var binary = EnumerateCandidatePaths().FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("Бинарник trusttunnel_client не найден. Сначала выполните установку.");
        return _platformService.InstallServiceAsync(binary, configPath);
    }

    public Task InstallVpnHelperAsync(CancellationToken ct = default)
    {
        // Only Windows has a helper to install; on other systems this completes at once.
        if (OperatingSystem.IsWindows())
        {
            return Platform.WindowsVpnServiceInstaller.InstallOrUpdateAsync(ct);
        }
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // Detection helpers
    // ------------------------------------------------------------------

    private static IEnumerable<string> EnumerateCandidatePaths()
    {
        // Any OS that is neither Windows nor macOS gets the Linux list.
        var candidates = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? WindowsBinaryPaths
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? MacBinaryPaths : LinuxBinaryPaths;

        // The iterator is lazy, so callers that stop at the first hit never read PATH when a fixed
        // path exists.
        foreach (var c in candidates) yield return c;

        // Fallback to PATH
        var binaryName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "trusttunnel_client.exe" : "trusttunnel_client";
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) yield break;

        // Empty PATH entries, as in "a::b", are skipped.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate;
            // C# forbids yield return inside a try block with a catch, so the path is built here
            // and yielded below. Any exception skips that entry instead of ending the enumeration.
            try { candidate = Path.Combine(dir, binaryName); }
            catch { continue; }
            yield return candidate;
        }
    }

    internal async Task<string?> TryGetVersionAsync(string binaryPath, CancellationToken ct)
    {
        try
        {
            // Shell execute must be off to redirect output, and no console window is shown.
            var psi = new ProcessStartInfo
            {
                FileName = binaryPath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;

            // Both pipes are drained while waiting for exit, so a process that fills one pipe
            // buffer cannot block forever.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);

            var output = await stdoutTask.ConfigureAwait(false);
            // Stdout is preferred; stderr is used only when stdout is blank.
            if (string.IsNullOrWhiteSpace(output)) output = await stderrTask.ConfigureAwait(false);
            return ExtractVersion(output);
        }
        catch (Exception ex)
        {
            // Every failure is swallowed, including cancellation through ct. A cancelled probe
            // therefore yields a null version rather than an exception.
            _logger.LogDebug(ex, "Не удалось получить версию {Path}", binaryPath);
            return null;
        }
    }

    /// <summary>
    /// Returns the first whitespace-separated token that, after leading v/V characters are removed,
    /// starts with a digit and contains a dot. "client v1.4.2 (build 7)" gives "1.4.2". With no
    /// such token, the whole trimmed output is returned, so "dev build" stays "dev build".
    /// </summary>
    private static string? ExtractVersion(string? output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        var trimmed = output.Trim();
        foreach (var token in trimmed.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = token.TrimStart('v', 'V');
            if (candidate.Length > 0 && char.IsDigit(candidate[0]) && candidate.Contains('.'))
            {
                return candidate;
            }
        }
        return trimmed;
    }

    // ------------------------------------------------------------------
    // Download / verify helpers
    // ------------------------------------------------------------------

    private static CoreReleaseAsset? SelectAsset(CoreReleaseInfo release)
    {
        // Selection is two passes: an exact OS-architecture match first, then any archive for the
        // OS.
        if (release.Assets.Count == 0) return null;
        var pattern = GetAssetPattern();

        foreach (var asset in release.Assets)
        {
            // Asset order in the release decides between several matches. IsArchive excludes
            // checksum files such as name.tar.gz.sha256.
            if (asset.Name.Contains(pattern, StringComparison.OrdinalIgnoreCase) && IsArchive(asset.Name))
                return asset;
        }

        // Fallback: первый архив подходящей платформы
        var platformKey = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : "linux";
        // This pass ignores architecture and accepts any archive whose name contains the OS key.
        // On Linux Arm64, for example, "linux-arm64.tar.gz" is accepted even though the first pass
        // looked for "linux-aarch64".
        return release.Assets.FirstOrDefault(a => a.Name.Contains(platformKey, StringComparison.OrdinalIgnoreCase) && IsArchive(a.Name));
    }

    private static string GetAssetPattern()
    {
        // macOS uses one pattern whatever the architecture.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // macOS релиз выпускается как universal-сборка.
            return "macos-universal";
        }

        var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows" : "linux";
        // Architectures not listed fall back to the x86_64 pattern. Linux on Arm64 gives
        // "linux-aarch64".
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x86_64",
            Architecture.Arm64 => "aarch64",
            Architecture.Arm => "armv7",
            _ => "x86_64",
        };
        return $"{os}-{arch}";
    }

    /// <summary>
    /// Matches exactly the extensions ExtractArchive can unpack, so a selected asset does not reach
    /// its NotSupportedException.
    /// </summary>
    internal static bool IsArchive(string name) =>
        name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);

    private static string PlatformLabel()
    {
        var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" : "Linux";
        var arch = RuntimeInformation.OSArchitecture;
        return $"{os}/{arch}";
    }

    /// <summary>
    /// Tries the per-asset .sha256 file first. If that download fails, it falls through to the
    /// combined file. If the download succeeds but holds no valid hash, it returns null at once
    /// without trying the combined file.
    /// </summary>
    private async Task<string?> TryFetchExpectedHashAsync(CoreReleaseInfo release, CoreReleaseAsset asset, CancellationToken ct)
    {
        // Сначала ищем .sha256 файл рядом с архивом
        var perAsset = release.Assets.FirstOrDefault(a => string.Equals(a.Name, asset.Name + ".sha256", StringComparison.OrdinalIgnoreCase));
        if (perAsset is not null)
        {
            try
            {
                var text = await _http.GetStringAsync(perAsset.DownloadUrl, ct).ConfigureAwait(false);
                return ExtractHash(text);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Не удалось скачать {Asset}", perAsset.Name);
            }
        }

        // Потом общий файл чек-сумм (SHA256SUMS, sha256sums.txt, checksums.txt)
        var sums = release.Assets.FirstOrDefault(a => a.Name.Equals("SHA256SUMS", StringComparison.OrdinalIgnoreCase)
            || a.Name.Equals("sha256sums.txt", StringComparison.OrdinalIgnoreCase)
            || a.Name.Equals("checksums.txt", StringComparison.OrdinalIgnoreCase));
        if (sums is not null)
        {
            try
            {
                var text = await _http.GetStringAsync(sums.DownloadUrl, ct).ConfigureAwait(false);
                return ExtractHashForFile(text, asset.Name);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Не удалось скачать {Asset}", sums.Name);
            }
        }

        // Null tells DownloadAssetAsync to skip verification.
        return null;
    }

    private static string? ExtractHash(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        var firstToken = trimmed.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // A SHA-256 digest is 32 bytes, so 64 hex characters. Both a bare hash and "hash  name"
        // are accepted, since only the first token is read.
        if (firstToken is null || firstToken.Length != 64 || !firstToken.All(IsHex)) return null;
        return firstToken.ToLowerInvariant();
    }

    private static string? ExtractHashForFile(string sums, string fileName)
    {
        // Trim below also removes the '\r' left by CRLF line endings.
        foreach (var line in sums.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length < 65) continue; // 64 hex + минимум 1 space/tab

            // A line counts if it ends with the file name, or has it after a space or after '*',
            // the binary-mode marker. In "<64 hex>  client-linux-x86_64.tar.gz", the hash is the
            // first 64 characters.
            if (trimmed.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains(" " + fileName, StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("*" + fileName, StringComparison.OrdinalIgnoreCase))
            {
                // формат: `<hash>  <name>` или `<hash> *<name>`
                var hash = trimmed[..64];
                // A matching line whose first 64 characters are not all hex is skipped, and the
                // search goes on.
                if (hash.All(IsHex))
                {
                    return hash.ToLowerInvariant();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only ASCII hex digits in either case pass.
    /// </summary>
    private static bool IsHex(char c) => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f') || (c is >= 'A' and <= 'F');

    /// <summary>
    /// Chooses the unpacker by file extension: ZipFile for .zip, SharpZipLib gzip plus tar for
    /// .tar.gz and .tgz.
    /// </summary>
    private static void ExtractArchive(string archivePath, string targetDir)
    {
        if (archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // overwriteFiles lets extraction succeed over leftovers from a staging wipe that
            // failed.
            System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, targetDir, overwriteFiles: true);
            return;
        }
        if (archivePath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
            || archivePath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            using var fileStream = File.OpenRead(archivePath);
            using var gzipStream = new GZipInputStream(fileStream);
            // Entry names in the tar are decoded as UTF-8.
            using var tarArchive = TarArchive.CreateInputTarArchive(gzipStream, System.Text.Encoding.UTF8);
            tarArchive.ExtractContents(targetDir);
            return;
        }
        throw new NotSupportedException($"Формат архива не поддерживается: {archivePath}");
    }

    private static IEnumerable<string> EnumerateExtractedFiles(string rootDir)
    {
        // The search is recursive because archives may nest the binary inside a subfolder.
        return Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories);
    }

    // ------------------------------------------------------------------
    // Install helpers
    // ------------------------------------------------------------------

    private readonly Platform.LinuxPrivilegedHelper? _helper;

    internal async Task InstallUnixAsync(string stagingDir, string binaryName, string targetDir, string[] extraExecutables, CancellationToken ct)
    {
        // The match is ordinal, so it is case-sensitive. When several files share the name,
        // enumeration order decides.
        var binarySource = EnumerateExtractedFiles(stagingDir)
            .FirstOrDefault(f => Path.GetFileName(f).Equals(binaryName, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"В архиве не найден бинарник {binaryName}.");

        // The binary's own folder, not the staging root, is sent, which drops any wrapper folder
        // in the archive. The path is made absolute before it is sent.
        var sourceDir = Path.GetFullPath(Path.GetDirectoryName(binarySource)!);

        // Копируем весь распакованный каталог в targetDir через привилегированный хелпер.
        if (_helper is null)
        {
            throw new InvalidOperationException(
                "Privileged helper недоступен. Установка требует активной сессии привилегированного хелпера.");
        }
        // The copy itself is done by the helper; this method only sends the install-files request
        // and logs afterward.
        await _helper.SendAsync("install-files", new
        {
            sourceDir,
            targetDir,
            expectedBinaryName = binaryName,
            extraExecutables,
        }, ct).ConfigureAwait(false);

        _logger.LogInformation("{Binary} установлен в {Dir} (источник {Src})", binaryName, targetDir, sourceDir);
    }

    private async Task InstallWindowsAsync(string stagingDir, CancellationToken ct)
    {
        // Unlike the Unix lookup, this name match ignores case.
        var exe = EnumerateExtractedFiles(stagingDir)
            .FirstOrDefault(f => Path.GetFileName(f).Equals("trusttunnel_client.exe", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("В архиве не найден trusttunnel_client.exe.");
        // Копируется каталог с exe, как и на Unix: архив может держать его во вложенной папке.
        var sourceDir = Path.GetDirectoryName(exe)!;

        // Если процесс уже запущен elevated, копируем напрямую без runas — UAC prompt не требуется.
        if (Common.WindowsElevation.IsCurrentProcessElevated())
        {
            // In an elevated process, files are copied in-process on a thread pool thread.
            await Task.Run(() =>
            {
                CopyDirectoryContents(sourceDir, @"C:\Program Files\TrustTunnel");
            }, ct).ConfigureAwait(false);

            _logger.LogInformation("TrustTunnelClient установлен в {Dir} (без runas, процесс уже admin)", @"C:\Program Files\TrustTunnel");
            return;
        }

        // UI не запущен как admin — идём через runas (cmd.exe + xcopy).
        _logger.LogWarning("Процесс не elevated, fallback на runas — если UAC не появится, задача зависнет");

        // The folder is created if absent. xcopy /Y overwrites without prompting, /E includes
        // subfolders (even empty ones), and /I treats the destination as a folder.
        var copyCommand = $"if not exist \"{@"C:\Program Files\TrustTunnel"}\" mkdir \"{@"C:\Program Files\TrustTunnel"}\" && " +
                          $"xcopy /Y /E /I \"{sourceDir}\\*\" \"{@"C:\Program Files\TrustTunnel"}\\\"";

        // A non-zero cmd.exe exit code, for example from a failed xcopy, becomes an exception.
        await RunElevatedWindowsAsync("cmd.exe", "/c " + copyCommand, ct).ConfigureAwait(false);

        _logger.LogInformation("TrustTunnelClient установлен в {Dir} (через runas)", @"C:\Program Files\TrustTunnel");
    }

    /// <summary>
    /// Recursively копирует содержимое каталога source в target.
    /// </summary>
    private void CopyDirectoryContents(string source, string target)
    {
        // Folders are created first so empty ones exist in the target too. Each file's parent is
        // created again, which is a no-op if it already exists.
        Directory.CreateDirectory(target);

        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, dir);
            Directory.CreateDirectory(Path.Combine(target, rel));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var targetFile = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            if (File.Exists(targetFile))
            {
                // File.Copy cannot overwrite a read-only file, so attributes are reset first;
                // failures there are left for File.Copy to report.
                try { File.SetAttributes(targetFile, FileAttributes.Normal); } catch { /* ignore */ }
            }
            File.Copy(file, targetFile, overwrite: true);
            _logger.LogDebug("Copy {Src} → {Dst}", file, targetFile);
        }
    }

    private async Task RunElevatedWindowsAsync(string fileName, string arguments, CancellationToken ct)
    {
        // The runas verb needs UseShellExecute, which rules out redirecting output. A declined
        // elevation prompt surfaces as an exception from Process.Start.
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Minimized,
        };

        _logger.LogInformation("Запуск с повышенными правами: {File} {Args}", fileName, arguments);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить " + fileName + ".");
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);

        // Exit code zero is the only success; any other code throws with the code in the message.
        if (proc.ExitCode != 0)
        {
            throw new InvalidOperationException($"{fileName} завершился с кодом {proc.ExitCode}.");
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // Raises the default timeout of 100 seconds to ten minutes, and adds a User-Agent naming
        // the app.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TalleTia-Desktop/1.0");
        return client;
    }
}
