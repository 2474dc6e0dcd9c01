/*
 * Maps a boolean to an opacity: true gives full opacity 1.0, false gives 0.5, and anything that is
 * not a bool gives 1.0.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace ixvoTra.Sync.UI.Converters;

internal class BoolToOpacityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Convert(value);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Runs the same mapping as Convert, so a two-way binding gets an opacity back, not a bool.
        return Convert(value);
    }

    private object Convert(object? value)
    {
        if (value is bool boolValue)
        {
            return boolValue ? 1.0 : 0.5;
        }

        return 1.0;
    }
}
