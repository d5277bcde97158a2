using System;
using System.Globalization;
using Avalonia.Data.Converters;
using TalleTia.App.Services;

namespace TalleTia.App.Converters;

/// <summary>
/// Shows a filter value as text: null becomes the localized string whose key is the converter
/// parameter (for example <c>logs_any_level</c>), any other value its <see cref="object.ToString"/>.
/// </summary>
public sealed class NullableDisplayConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return Loc.Get(parameter?.ToString() ?? string.Empty);
        }

        return value.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
