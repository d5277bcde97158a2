/*
 * Maps a diagnostic test status to one of four shared brushes for one-way bindings. Success,
 * Warning and Failure each have their own brush, and any other value gets the neutral one.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalleTia.Core.Enums;

namespace TalleTia.App.Converters;

/// <summary>
/// Colours a diagnostic test status: Success green, Warning amber, Failure red; Pending,
/// Running, Skipped and anything else grey.
/// </summary>
public sealed class TestStatusBrushConverter : IValueConverter
{
    /// <summary>
    /// Static immutable brushes, so every conversion hands out the same four instances instead of
    /// allocating.
    /// </summary>
    private static readonly IBrush SuccessBrush = new ImmutableSolidColorBrush(0xFF4CAF50);
    private static readonly IBrush WarningBrush = new ImmutableSolidColorBrush(0xFFFFA000);
    private static readonly IBrush FailureBrush = new ImmutableSolidColorBrush(0xFFE53935);
    private static readonly IBrush NeutralBrush = new ImmutableSolidColorBrush(0xFF9E9E9E);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only the three enum constants match. Null, other statuses and values of any other type
        // fall to the discard arm.
        return value switch
        {
            DiagnosticTestStatus.Success => SuccessBrush,
            DiagnosticTestStatus.Warning => WarningBrush,
            DiagnosticTestStatus.Failure => FailureBrush,
            _ => NeutralBrush,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
