/*
 * Holds the current theme mode, theme and loaded config, and pushes them into the running Avalonia
 * application. Apply records the new state at once, then runs ApplyCore on the UI thread, either
 * directly or through a posted callback. ApplyCore sets the requested light/dark variant, rewrites
 * the accent colour, brush and gradient resources from the config, then raises Applied. Missing or
 * unparsable colours fall back to fixed defaults, and the six shaded system accent variants are
 * derived from the primary accent.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using TalleTia.Core.Enums;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.Services;

public sealed class ThemeService
{
    private readonly ILogger<ThemeService> _logger;
    private readonly ThemeConfigLoader _configLoader;

    public AppThemeMode CurrentMode { get; private set; } = AppThemeMode.System;
    public AppTheme CurrentTheme { get; private set; } = AppTheme.DemonesEngineer;
    public ThemeConfig CurrentConfig { get; private set; }

    public ThemeService(ILogger<ThemeService> logger, ThemeConfigLoader configLoader)
    {
        _logger = logger;
        _configLoader = configLoader;
        // Loads the config for the default theme so CurrentConfig is set before any Apply call.
        CurrentConfig = _configLoader.Get(CurrentTheme);
    }

    public event Action? Applied;

    public void ApplyTheme(AppThemeMode mode)
    {
        Apply(mode, CurrentTheme);
    }

    public void Apply(AppThemeMode mode, AppTheme theme)
    {
        CurrentMode = mode;
        CurrentTheme = theme;
        CurrentConfig = _configLoader.Get(theme);

        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            ApplyCore(mode);
        }
        else
        {
            // Off the UI thread the work is queued, so Applied fires later; ApplyCore reads
            // CurrentConfig when it runs, so a later Apply may already have replaced it by then.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyCore(mode));
        }
    }

    private void ApplyCore(AppThemeMode mode)
    {
        var app = Avalonia.Application.Current;
        if (app is null)
        {
            _logger.LogWarning("Application.Current is null — cannot apply theme");
            return;
        }

        // System and any unlisted value map to Default, which leaves the variant to the platform.
        app.RequestedThemeVariant = mode switch
        {
            AppThemeMode.Light => ThemeVariant.Light,
            AppThemeMode.Dark => ThemeVariant.Dark,
            AppThemeMode.System => ThemeVariant.Default,
            _ => ThemeVariant.Default,
        };

        ApplyAccentResources(app, CurrentConfig);

        Applied?.Invoke();
    }

    private static void ApplyAccentResources(Avalonia.Application app, ThemeConfig config)
    {
        var start = ParseColorOrDefault(config.Accent.GradientStart, Color.Parse("#FF7A18"));
        var end = ParseColorOrDefault(config.Accent.GradientEnd, Color.Parse("#E63946"));
        // Without a valid primary colour the accent reuses the gradient start, which itself falls
        // back to a default when unparsable.
        var primaryAccent = ParseColorOrDefault(config.Accent.Primary, start);

        app.Resources["AccentColor"] = primaryAccent;
        app.Resources["AccentBrush"] = new SolidColorBrush(primaryAccent);
        app.Resources["AccentGradientBrush"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            [
                new GradientStop(start, 0),
                new GradientStop(end, 1),
            ],
        };

        app.Resources["SystemAccentColor"] = primaryAccent;
        app.Resources["SystemAccentColorDark1"] = Shade(primaryAccent, -0.12);
        app.Resources["SystemAccentColorDark2"] = Shade(primaryAccent, -0.22);
        app.Resources["SystemAccentColorDark3"] = Shade(primaryAccent, -0.32);
        app.Resources["SystemAccentColorLight1"] = Shade(primaryAccent, 0.12);
        app.Resources["SystemAccentColorLight2"] = Shade(primaryAccent, 0.22);
        app.Resources["SystemAccentColorLight3"] = Shade(primaryAccent, 0.32);
    }

    private static Color Shade(Color c, double factor)
    {
        factor = Math.Clamp(factor, -1.0, 1.0);

        // Negative factors blend toward black and positive ones toward white; e.g. R=200 with
        // -0.12 gives 200-24=176, and R=100 with 0.32 gives 149.6, truncated to 149. Alpha is kept
        // unchanged.
        double target = factor < 0 ? 0 : 255;

        var blend = Math.Abs(factor);
        var r = (byte)(c.R + (target - c.R) * blend);
        var g = (byte)(c.G + (target - c.G) * blend);
        var b = (byte)(c.B + (target - c.B) * blend);

        return Color.FromArgb(c.A, r, g, b);
    }

    private static Color ParseColorOrDefault(string value, Color fallback)
    {
        // Any exception from parsing yields the fallback instead of propagating.
        try
        {
            return Color.Parse(value);
        }
        catch
        {
            return fallback;
        }
    }
}
