using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.UI.Converters;

internal class StorageTypeToIconConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Anything that is not a StorageType is shown with the Unknown icon.
		var storageType = value is StorageType t ? t : StorageType.Unknown;
		return GetStorageIcon(storageType);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}

	private object? GetStorageIcon(StorageType storageType)
	{
		// Resource key is the enum member name plus "Icon", e.g. Unknown becomes "UnknownIcon";
		// renaming a member needs a matching resource.
		var iconResourceKey = $"{Enum.GetName(storageType)}Icon";
		// Null is returned when no application is running or no resource has the key.
		if (Application.Current is not null &&
		    Application.Current.TryGetResource(iconResourceKey, null, out var icon))
		{
			return icon;
		}

		return null;
	}
}
