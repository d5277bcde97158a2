using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TalleTia.App.Converters;

/// <summary>
/// Formats a byte count as text: 0 gives "0 B", 12,595 gives "12.3 KB" and 4,718,592 gives
/// "4.5 MB". Accepts <see cref="long"/>, <see cref="long"/>? and <see cref="double"/> (speeds in
/// bytes per second); null comes back as null so a binding's TargetNullValue applies.
/// </summary>
public sealed class BytesToHumanReadableConverter : IValueConverter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double? bytes = value switch
        {
            long l => l,
            int i => i,
            double d => d,
            float f => f,
            decimal m => (double)m,
            _ => null,
        };

        // Null and unsupported values give null, so TargetNullValue / FallbackValue take over.
        if (bytes is not { } size || double.IsNaN(size) || double.IsInfinity(size))
        {
            return null;
        }

        return Format(size, culture);
    }

    /// <summary>The same text for code that shows byte counts without a binding (History rows).</summary>
    public static string Format(double size, CultureInfo culture)
    {
        // Whole bytes below 1 KB, then one decimal per 1024 step; the separator follows the
        // binding culture.
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        return unit == 0
            ? string.Format(culture, "{0:0} {1}", size, Units[unit])
            : string.Format(culture, "{0:0.0} {1}", size, Units[unit]);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
