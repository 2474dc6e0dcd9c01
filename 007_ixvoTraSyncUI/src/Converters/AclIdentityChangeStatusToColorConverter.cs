/*
 * Picks a brush for a value of AclIdentityChangeStatus, with all colours coming from the binding's
 * converter parameter rather than from code. The parameter is one string of three colours
 * separated by semicolons, in the order added, deleted and fallback. Added and Deleted map to the
 * first two colours, and every other status or non-status value maps to the third. A colour
 * written as "Unset" yields UnsetValue so the target keeps its default.
 */
using System.Globalization;
using ixvoTra.Sync.Domain.Acl;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ixvoTra.Sync.UI.Converters;

internal class AclIdentityChangeStatusToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (parameter is not string parameterString)
        {
            return AvaloniaProperty.UnsetValue;
        }

        // Empty segments are dropped, so "Green;Red;Unset" gives three parts, while "Green;;Red"
        // gives two and is rejected below.
        var parameters = parameterString.Split(';', StringSplitOptions.RemoveEmptyEntries);
        // A missing or malformed parameter returns UnsetValue before the value is even looked at.
        if (parameters.Length != 3)
        {
            return AvaloniaProperty.UnsetValue;
        }

        var addColor = parameters[0];
        var removeColor = parameters[1];
        var fallbackColor = parameters[2];

        // Null or a value of another type still gets a brush, the fallback one, instead of
        // UnsetValue.
        if (value is not AclIdentityChangeStatus changeStatus)
        {
            return GetBrush(fallbackColor);
        }

        return changeStatus switch
        {
            AclIdentityChangeStatus.Added => GetBrush(addColor),
            AclIdentityChangeStatus.Deleted => GetBrush(removeColor),
            _ => GetBrush(fallbackColor)
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The "Unset" match ignores case; any other string goes to Color.Parse, which throws when it
    /// cannot read it.
    /// </summary>
    private static object GetBrush(string colorValue)
    {
        if (string.Equals(colorValue, "Unset", StringComparison.OrdinalIgnoreCase))
        {
            return AvaloniaProperty.UnsetValue;
        }

        return new SolidColorBrush(Color.Parse(colorValue));
    }
}
