/*
 * Persistence contract for VPN configs keyed by name, exposing both parsed VpnConfig objects and
 * raw text, whose raw save takes tomlContent, plus delete and a lookup of the file path behind a
 * name.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface IConfigRepository
{
    Task<IReadOnlyList<VpnConfig>> LoadAllAsync(CancellationToken ct = default);
    Task<VpnConfig?> LoadAsync(string name, CancellationToken ct = default);
    Task<string?> LoadRawAsync(string name, CancellationToken ct = default);
    Task SaveAsync(VpnConfig config, CancellationToken ct = default);
    Task SaveRawAsync(string name, string tomlContent, CancellationToken ct = default);
    Task DeleteAsync(string name, CancellationToken ct = default);
    string GetConfigFilePath(string name);
}
