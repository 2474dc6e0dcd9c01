using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

public static class EntryValidatorFactory
{
    /// <summary>
    /// ScanMode.Folders gives a folder-name filter, and any other mode gives a message filter.
    /// </summary>
    public static IEntryValidator<StorageItemEntry> CreateValidator(ScanMode scanMode,
        string? searchedValue = null, int level = int.MaxValue)
    {
        return scanMode == ScanMode.Folders
            ? new EntryFolderValidator(searchedValue, level)
            : new EntryMessageValidator(searchedValue, level);
    }

    /// <summary>
    /// This method is entry validator factory. If the folder belong to root folders with predefined logic, the method creates a search filter regards to this template.
    /// If the folder isn't contained in a root folder, the method creates a filter that searches a folder by full path.
    /// </summary>
    /// <param name="scanMode">Scan mode for folders or messages.</param>
    /// <param name="path">Path for create a validator.</param>
    /// <returns>Entry validator.</returns>
    public static IEntryValidator<StorageItemEntry> CreateValidatorByTemplateOrDefault(ScanMode scanMode, string path)
    {
        // A template path such as "*\Mail" becomes a filter on the folder name "Mail" with level
        // 2. A path matching no template is searched by its exact full path.
        if (EntryValidator.TryGetValidationData(path, out (string FolderName, int Level) validationData))
        {
            return CreateValidator(scanMode, validationData.FolderName, validationData.Level);
        }

        return CreatePathValidator(scanMode, path);
    }

    /// <summary>
    /// Folders are matched by their exact path, and messages by their exact parent path.
    /// </summary>
    private static IEntryValidator<StorageItemEntry> CreatePathValidator(ScanMode scanMode, string path)
    {
        return scanMode == ScanMode.Folders
            ? new EntryFolderPathValidator(path)
            : new EntryMessagePathValidator(path);
    }
}
