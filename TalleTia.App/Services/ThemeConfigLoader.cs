using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Platform;
using TalleTia.Core.Enums;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.Services;

/// <summary>Accent colours of a theme: the gradient and the primary accent.</summary>
public sealed record ThemeAccent(string GradientStart, string GradientEnd, string Primary);

/// <summary>
/// The glyph field behind the window; an empty Glyphs list turns the field off.
/// </summary>
public sealed record ThemeBackground(IReadOnlyList<string> Glyphs, string Color, double SizeMin, double SizeMax, IReadOnlyList<int> Alphas);

public sealed record ThemeConfig(ThemeAccent Accent, ThemeBackground Background);

/// <summary>
/// Reads avares://TalleTia.App/Assets/Themes/&lt;theme&gt;.json once per theme. Never throws: a config
/// that cannot be read gives the default accent and no glyph field.
/// </summary>
public sealed class ThemeConfigLoader
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly ThemeConfig Fallback = new(
        new ThemeAccent("#FF7A18", "#E63946", "#FF7A18"),
        new ThemeBackground(Array.Empty<string>(), "#FF7A18", 10, 22, Array.Empty<int>()));

    private readonly ConcurrentDictionary<AppTheme, ThemeConfig> _cache = new();
    private readonly ILogger<ThemeConfigLoader> _logger;

    public ThemeConfigLoader(ILogger<ThemeConfigLoader> logger) => _logger = logger;

    public ThemeConfig Get(AppTheme theme) => _cache.GetOrAdd(theme, Load);

    private ThemeConfig Load(AppTheme theme)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri($"avares://TalleTia.App/Assets/Themes/{theme}.json"));
            return JsonSerializer.Deserialize<ThemeConfig>(stream, JsonOptions) ?? Fallback;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Theme config for {Theme} unavailable, using defaults", theme);
            return Fallback;
        }
    }
}
