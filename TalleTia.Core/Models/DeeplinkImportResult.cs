/*
 * Pairs a parsed VpnConfig preview with its TOML text.
 */
namespace TalleTia.Core.Models;

public sealed record DeeplinkImportResult(VpnConfig Preview, string Toml);
