/*
 * Keeps the subscription list as one JSON array in a file in the app data directory, rewriting the
 * whole file on every change. Loads and read-modify-write updates run under one semaphore, so
 * within this instance a save or delete cannot interleave with another change or with a load.
 * SaveAsync and DeleteAsync only describe the change to the list. UpdateAsync reads the file,
 * applies that change, writes the result and then restricts the file's permissions.
 */
using System.Text.Json;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Services;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Repositories;

/// <summary>
/// Подписки в <c>subscriptions.json</c> рядом с settings.json. Файл хранит пароли,
/// поэтому после каждой записи он доступен только владельцу.
/// </summary>
public sealed class SubscriptionRepository : ISubscriptionRepository
{
    /// <summary>
    /// Enums are written as their names, and property names match regardless of case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly string _path;
    private readonly ILogger<SubscriptionRepository> _logger;
    /// <summary>
    /// Guards the file for this instance only. It is not re-entrant, so code already holding it
    /// calls ReadAsync rather than LoadAllAsync.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public SubscriptionRepository(ILogger<SubscriptionRepository> logger)
    {
        _logger = logger;
        _path = Path.Combine(SettingsService.GetAppDataDirectory(), "subscriptions.json");
    }

    public async Task<IReadOnlyList<Subscription>> LoadAllAsync(CancellationToken ct = default)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ReadAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Reads the whole file on each call; with duplicate Ids the first entry wins.
    /// </summary>
    public async Task<Subscription?> GetAsync(string id, CancellationToken ct = default)
        => (await LoadAllAsync(ct).ConfigureAwait(false)).FirstOrDefault(s => s.Id == id);

    public Task SaveAsync(Subscription subscription, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        return UpdateAsync(list =>
        {
            // An existing entry is replaced in place, keeping its position; otherwise the
            // subscription is appended.
            var index = list.FindIndex(s => s.Id == subscription.Id);
            if (index >= 0) list[index] = subscription;
            else list.Add(subscription);
        }, ct);
    }

    public Task DeleteAsync(string id, CancellationToken ct = default)
        => UpdateAsync(list => list.RemoveAll(s => s.Id == id), ct);

    private async Task UpdateAsync(Action<List<Subscription>> change, CancellationToken ct)
    {
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var list = await ReadAsync(ct).ConfigureAwait(false);
            change(list);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(list, JsonOptions), ct).ConfigureAwait(false);
            // Permissions are reapplied after every write, so they hold even when the write has
            // just created the file.
            FilePermissions.RestrictToOwner(_path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private async Task<List<Subscription>> ReadAsync(CancellationToken ct)
    {
        // A missing file, blank content and a JSON null all read as an empty list.
        if (!File.Exists(_path))
            return new List<Subscription>();
        try
        {
            var json = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(json)
                ? new List<Subscription>()
                : JsonSerializer.Deserialize<List<Subscription>>(json, JsonOptions) ?? new List<Subscription>();
        }
        catch (JsonException ex)
        {
            // Malformed JSON is logged and treated as empty, so a later SaveAsync or DeleteAsync
            // writes a list built from that empty one.
            _logger.LogWarning(ex, "Не удалось прочитать {Path}, список подписок пуст", _path);
            return new List<Subscription>();
        }
    }
}
