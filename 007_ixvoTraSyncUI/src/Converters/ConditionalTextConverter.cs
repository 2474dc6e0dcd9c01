/*
 * Chooses one of two texts from a boolean, with both texts held in the converter parameter as
 * "textIfTrue;textIfFalse". For example "On;Off" with true returns "On".
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace ixvoTra.Sync.UI.Converters;

internal class ConditionalTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string parameter or a non-bool value yields null, so the target shows no text.
        if (parameter is not string parameterString)
        {
            return null;
        }

        if (value is not bool boolValue)
        {
            return null;
        }

        // Empty segments are removed first, so "On;" leaves one part and returns null.
        var parameters = parameterString.Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (parameters.Length != 2)
        {
            return null;
        }
        
        return boolValue ? parameters[0] : parameters[1];
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
