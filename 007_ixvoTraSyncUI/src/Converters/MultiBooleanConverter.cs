/*
 * Checks whether the bound boolean values match, position by position, a semicolon-separated list
 * of expected booleans passed as the converter parameter, and returns true only when every
 * position matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;

namespace ixvoTra.Sync.UI.Converters;

public sealed class MultiBooleanConverter : IMultiValueConverter
{
	public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		if (parameter is not string expectedBooleanString)
		{
			return false; // if the parameter is not as expected return default false
		}
		
		// bool.Parse throws on any entry that is not true or false, so an empty entry such as
		// "true;;false" fails here.
		var expectedBooleans = expectedBooleanString.Split(';')
			.Select(bool.Parse)
			.ToList();
		
		// Non-bool values are dropped, which shifts later positions and usually fails the count
		// check.
		var actualBooleans = values
			.OfType<bool>()
			.ToList();

		if (expectedBooleans.Count != actualBooleans.Count)
		{
			return false;
		}
		
		for (var i = 0; i < actualBooleans.Count; i++)
		{
			var actualBoolean = actualBooleans[i];
			var expectedBoolean = expectedBooleans[i];

			if (actualBoolean != expectedBoolean)
			{
				return false;
			}
		}
		
		return true;
	}
}
