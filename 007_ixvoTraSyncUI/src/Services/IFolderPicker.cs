using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Interface for folder picker functionality across platforms.
/// </summary>
public interface IFolderPicker
{
    /// <summary>
    /// Opens a folder picker dialog and allows the user to select a folder.
    /// </summary>
    /// <returns>A collection of selected folders, or an empty collection if the user cancels.</returns>
    Task<IReadOnlyList<IStorageFolder>> OpenFolderPickerAsync();
}
