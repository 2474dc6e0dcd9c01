/*
 * Turns any binding value into true when it is non-null and false when it is null, for one-way use
 * only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace ixvoTra.Sync.UI.Converters;

public class NotNullConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		return value is not null;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
