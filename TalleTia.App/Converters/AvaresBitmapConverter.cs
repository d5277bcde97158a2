using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TalleTia.App.Converters;

/// <summary>
/// Turns an <c>avares://</c> URI string into a <see cref="Bitmap"/> loaded through
/// <see cref="AssetLoader"/>. A blank, malformed or missing asset gives null, so the image stays
/// empty instead of failing the view.
/// </summary>
public sealed class AvaresBitmapConverter : IValueConverter
{
    public static AvaresBitmapConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var uri = new Uri(path, UriKind.Absolute);
            if (!AssetLoader.Exists(uri))
            {
                return null;
            }

            using var stream = AssetLoader.Open(uri);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            // Invalid URI or undecodable image: show nothing.
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
