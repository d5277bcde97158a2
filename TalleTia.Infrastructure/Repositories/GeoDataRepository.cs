/*
 * Keeps one GeoDataSelection per profile in a JSON file next to that profile's config file, with
 * the path taken from IConfigRepository. LoadAsync and SaveAsync hold one SemaphoreSlim while they
 * touch the file, so within one instance a read does not overlap a write. Saving an empty
 * selection deletes the file, so a later LoadAsync returns null. Read failures other than
 * cancellation are logged and also give null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Repositories;

/// <summary>
/// Хранение sidecar-файла выборки GeoData рядом с TOML-профилем:
/// <c>{имя-профиля}.geodata.json</c>.
/// </summary>
public sealed class GeoDataRepository : IGeoDataRepository
{
    private const string SidecarExtension = ".geodata.json";

    private readonly IConfigRepository _configRepository;
    private readonly ILogger<GeoDataRepository> _logger;
    /// <summary>
    /// This has a single permit and only orders file access within this instance; DeleteAsync does
    /// not take it.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    /// <summary>
    /// Enums are written as names, null properties are omitted, and property names are matched
    /// ignoring case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public GeoDataRepository(IConfigRepository configRepository, ILogger<GeoDataRepository> logger)
    {
        _configRepository = configRepository;
        _logger = logger;
    }

    public async Task<GeoDataSelection?> LoadAsync(string profileName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileName);

        var path = GetSidecarPath(profileName);
        // The existence check comes before the lock, so a missing file returns null without
        // waiting.
        if (!File.Exists(path)) return null;

        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<GeoDataSelection>(stream, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A corrupt or unreadable file is treated as absent, while cancellation still
            // propagates.
            _logger.LogWarning(ex, "Не удалось прочитать sidecar {Path} для профиля {Name}, игнорируем", path, profileName);
            return null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task SaveAsync(string profileName, GeoDataSelection selection, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileName);
        ArgumentNullException.ThrowIfNull(selection);

        var path = GetSidecarPath(profileName);

        // An empty selection removes the file instead of writing one.
        if (selection.IsEmpty)
        {
            await DeleteAsync(profileName, ct).ConfigureAwait(false);
            return;
        }

        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // File.Create truncates an existing file, so a smaller selection leaves no old bytes
            // behind.
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, selection, JsonOptions, ct).ConfigureAwait(false);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public Task DeleteAsync(string profileName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileName);

        var path = GetSidecarPath(profileName);
        // Deleting a file that does not exist is a no-op.
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string GetSidecarPath(string profileName)
    {
        // For example, a config path of profiles/home.toml gives profiles/home.geodata.json,
        // because only the last extension is removed from the file name.
        var tomlPath = _configRepository.GetConfigFilePath(profileName);
        var dir = Path.GetDirectoryName(tomlPath) ?? "";
        var stem = Path.GetFileNameWithoutExtension(tomlPath);
        return Path.Combine(dir, stem + SidecarExtension);
    }
}
