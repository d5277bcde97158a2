/*
 * Persists application settings as indented JSON in settings.json, inside a TalleTia folder under
 * the user's application-data directory. It holds the last loaded or saved object in memory. The
 * constructor loads synchronously and falls back to defaults on any error. LoadAsync and SaveAsync
 * serialize file access through a single-slot semaphore. Enums are written as names, and property
 * names are matched case-insensitively.
 */
using System.Text.Json;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Services;

public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly string _settingsPath;
    private readonly ILogger<SettingsService> _logger;
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private AppSettings _current = new();

    public SettingsService(ILogger<SettingsService> logger)
    {
        _logger = logger;
        _settingsPath = Path.Combine(GetAppDataDirectory(), "settings.json");
        try
        {
            _current = LoadFromDisk();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load settings from {Path}, using defaults", _settingsPath);
            _current = new AppSettings();
        }
    }

    public AppSettings Current => _current;

    /// <summary>
    /// Unlike the constructor, read or deserialization errors propagate here, and _current keeps
    /// its previous value.
    /// </summary>
    public async Task<AppSettings> LoadAsync(CancellationToken ct = default)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _current = LoadFromDisk();
            return _current;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(_settingsPath)!;
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            await File.WriteAllTextAsync(_settingsPath, json, ct).ConfigureAwait(false);
            // Assigned only after the write succeeds, so a failed or cancelled save leaves Current
            // unchanged.
            _current = settings;
        }
        finally
        {
            _fileLock.Release();
        }

        // Raised after the semaphore is released, so a handler can call SaveAsync or LoadAsync
        // without waiting forever on the non-reentrant lock.
        SettingsChanged?.Invoke(this, settings);
    }

    /// <summary>
    /// A missing file, whitespace-only content or a JSON null each yield defaults. Malformed JSON
    /// throws.
    /// </summary>
    private AppSettings LoadFromDisk()
    {
        if (!File.Exists(_settingsPath))
            return new AppSettings();
        var json = File.ReadAllText(_settingsPath);
        if (string.IsNullOrWhiteSpace(json))
            return new AppSettings();
        return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
    }

    /// <summary>
    /// Static, so the path can be obtained without an instance. The folder is created on every call
    /// if absent.
    /// </summary>
    public static string GetAppDataDirectory()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TalleTia");
        Directory.CreateDirectory(appData);
        return appData;
    }

    public event EventHandler<AppSettings>? SettingsChanged;
}
