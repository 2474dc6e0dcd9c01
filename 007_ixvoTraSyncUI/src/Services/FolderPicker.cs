/*
 * Opens the system folder picker for a window. Setup must supply the TopLevel first, or
 * OpenFolderPickerAsync throws.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ixvoTra.Sync.UI.Services;

internal class FolderPicker : IFolderPicker, IFolderPickerSetup
{
    private TopLevel? topLevel;

    public Task<IReadOnlyList<IStorageFolder>> OpenFolderPickerAsync()
    {
        if (topLevel == null)
        {
            throw new Exception("Top Level was null!");
        }

        return topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
    }

    /// <summary>
    /// A later call replaces the stored TopLevel.
    /// </summary>
    public void Setup(TopLevel topLevel)
    {
        this.topLevel = topLevel;
    }
}
