/*
 * Fills a canvas that ignores hit testing with randomly placed, tinted glyphs from the current
 * theme's background settings. It gets the theme service from the app's service provider and
 * rebuilds its children when a theme is applied, when its size changes or when it is attached to
 * the visual tree. It stops listening for theme changes while detached.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using TalleTia.App.Services;
using TalleTia.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace TalleTia.App.Controls;

public sealed class ThemeBackgroundField : Canvas
{
    private readonly ThemeService? _themeService;
    /// <summary>
    /// Each instance keeps one seed, so every rebuild replays the same random sequence and the
    /// scatter stays the same for the same size and theme.
    /// </summary>
    private readonly int _seed = new Random().Next();

    public ThemeBackgroundField()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;

        _themeService = Program.Services?.GetService<ThemeService>();

        if (_themeService is not null)
        {
            _themeService.Applied += Populate;
        }

        SizeChanged += (_, _) => Populate();
        AttachedToVisualTree += (_, _) =>
        {
            if (_themeService is not null)
            {
                // Subscribed again when shown again after a detach, once only, and redrawn with
                // the theme applied meanwhile.
                _themeService.Applied -= Populate;
                _themeService.Applied += Populate;
                Populate();
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (_themeService is not null)
            {
                _themeService.Applied -= Populate;
            }
        };
    }

    private void Populate()
    {
        var w = Bounds.Width;
        var h = Bounds.Height;

        // Below ten pixels in either direction nothing is cleared or added, so earlier glyphs
        // stay.
        if (w < 10 || h < 10) return;

        Children.Clear();

        var theme = _themeService?.CurrentConfig;
        if (theme is null) return;

        var bg = theme.Background;
        if (bg.Glyphs.Count == 0) return;

        var rng = new Random(_seed);
        // The count scales with area, for example 800 by 600 gives 480000 / 8000 = 60 glyphs, and
        // the next line clamps it to between 20 and 160.
        var count = (int)(w * h / 8000.0);
        count = Math.Max(20, Math.Min(count, 160));

        var themeColor = ParseColor(bg.Color);

        for (var i = 0; i < count; i++)
        {
            var glyph = bg.Glyphs[rng.Next(bg.Glyphs.Count)];
            var size = bg.SizeMin + rng.NextDouble() * (bg.SizeMax - bg.SizeMin);
            // When the theme lists no alphas, every glyph uses alpha 40.
            var alpha = bg.Alphas.Count > 0
                ? (byte)bg.Alphas[rng.Next(bg.Alphas.Count)]
                : (byte)40;

            var glyphColor = Color.FromArgb(alpha, themeColor.R, themeColor.G, themeColor.B);

            var tb = new TextBlock
            {
                Text = glyph,
                FontSize = size,
                Foreground = new SolidColorBrush(glyphColor),
                Opacity = 0.6 + rng.NextDouble() * 0.4
            };

            // Offsets run from zero up to the width or height less the glyph size.
            SetLeft(tb, rng.NextDouble() * (w - size));
            SetTop(tb, rng.NextDouble() * (h - size));

            Children.Add(tb);
        }
    }

    /// <summary>
    /// Any colour string that fails to parse gives white.
    /// </summary>
    private static Color ParseColor(string value)
    {
        try
        {
            return Color.Parse(value);
        }
        catch
        {
            return Colors.White;
        }
    }
}
