using System;
using System.Globalization;
using Avalonia.Data.Converters;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.UI.Converters;

internal class StorageStatusToTextConverter : IValueConverter
{
	/// <summary>
	/// Unlike the colour converter, a null or non-status value gives null, not the offline text.
	/// </summary>
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not StorageStatus status)
		{
			return null;
		}

		if (parameter is not string texts)
		{
			return null;
		}

		// Parameter holds three labels, online;offline;undefined; empty entries are removed, so an
		// empty label shifts the rest and fails the count.
		var textParams = texts.Split(';', StringSplitOptions.RemoveEmptyEntries);
		if (textParams.Length != 3)
		{
			return null;
		}

		var onlineText = textParams[0];
		var offlineText = textParams[1];
		var undefinedText = textParams[2];

		return status switch
		{
			StorageStatus.Online => onlineText,
			StorageStatus.Offline => offlineText,
			_ => undefinedText
		};
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
