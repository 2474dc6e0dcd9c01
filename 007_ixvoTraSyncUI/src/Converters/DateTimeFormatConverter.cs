/*
 * Formats DateTime and DateTimeOffset values for one-way bindings, using the Format pattern and
 * the binding's culture.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace ixvoTra.Sync.UI.Converters;

public class DateTimeFormatConverter : IValueConverter
{
	public string Format { get; set; } = "dd.MM.yyyy HH:mm";

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Any other value, including null, yields null, so the target shows nothing.
		return value switch
		{
			DateTime dateTime => dateTime.ToString(Format, culture),
			DateTimeOffset dateTimeOffset => dateTimeOffset.ToString(Format, culture),
			_ => null
		};
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
