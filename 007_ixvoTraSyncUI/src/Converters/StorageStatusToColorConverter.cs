/*
 * Maps a StorageStatus to a solid brush whose colour comes from the semicolon-separated parameter.
 * Online takes the first colour, Offline the second, and any other status or non-status value the
 * third.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.UI.Converters;

internal class StorageStatusToColorConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Parameter must hold three colours, online;offline;undefined, each a string Color.Parse
		// accepts.
		if (parameter is not string colors)
		{
			return null;
		}

		// Empty entries are removed before counting, so "red;;blue;green" still yields three
		// colours. A missing parameter or any other count gives null.
		var colorParams = colors.Split(';', StringSplitOptions.RemoveEmptyEntries);
		if (colorParams.Length != 3)
		{
			return null;
		}

		var onlineColor = colorParams[0];
		var offlineColor = colorParams[1];
		var undefinedColor = colorParams[2];

		// A value that is not a StorageStatus, including null, shows the undefined colour.
		if (value is not StorageStatus storageStatus)
		{
			return new SolidColorBrush(Color.Parse(undefinedColor));
		}

		// Color.Parse runs only on the chosen entry.
		return storageStatus switch
		{
			StorageStatus.Online => new SolidColorBrush(Color.Parse(onlineColor)),
			StorageStatus.Offline => new SolidColorBrush(Color.Parse(offlineColor)),
			_ => new SolidColorBrush(Color.Parse(undefinedColor))
		};
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
