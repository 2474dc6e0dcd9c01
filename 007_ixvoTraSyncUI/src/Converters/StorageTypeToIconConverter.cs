/*
 * Looks up an icon resource for a storage type under a key made of the enum member's name plus
 * "Icon". Values that are not a StorageType fall back to the UnknownIcon key.
 */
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
		return GetStorageIcon(value is StorageType storageType ? Enum.GetName(storageType) : "Unknown");
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}

	private object? GetStorageIcon(string? storageTypeName)
	{
		var iconResourceKey = $"{storageTypeName}Icon";
		// Returns null when there is no current application or the key is not among its resources.
		if (Avalonia.Application.Current is not null &&
		    Avalonia.Application.Current.TryGetResource(iconResourceKey, null, out var icon))
		{
			return icon;
		}

		return null;
	}
}
