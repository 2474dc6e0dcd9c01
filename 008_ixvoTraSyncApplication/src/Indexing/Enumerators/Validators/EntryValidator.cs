using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.Application.Indexing.Enumerators.Validators;

/// <summary>
/// Base class for name-and-depth filters built from root-folder templates.
/// </summary>
public abstract class EntryValidator : IEntryValidator<StorageItemEntry>
{
    /// <summary>
    /// Each key is a template prefix and each value the maximum depth it allows. Matching picks the
    /// longest prefix, so "*\*\X" uses "*\*\" (3), not "*\" (2).
    /// </summary>
    private static readonly Dictionary<string, int> LevelTemplates = new() { { @"*\", 2 }, { @"*\*\", 3 }, { @"*\*\*\", 4 } };

    protected EntryValidator(string searchedValue, int level)
    {
        SearchedValue = searchedValue;
        Level = level;
    }

    protected string SearchedValue { get; }
    protected int Level { get; }

    public abstract bool Validate(StorageItemEntry entry);

    /// <summary>
    /// Returns maximum subfolder level depth.
    /// </summary>
    public int GetLevel()
    {
        return Level;
    }

    /// <summary>
    /// Returns folder name for naming pattern \&lt;folder_name\&gt;
    /// </summary>
    public string GetSearchedValue()
    {
        return SearchedValue;
    }

    /// <summary>
    /// Each root folder represents built-in business logic and has level and naming pattern. \&lt;folder_name\&gt;\*\*\ = 4 level, \&lt;folder_name\&gt;\*\ = 3 level, \&lt;folder_name\&gt;\ = 2 level.
    /// </summary>
    /// <param name="path">Path to extract the folder name and level from.</param>
    /// <param name="validationData">Extracted folder name and level.</param>
    /// <returns>True if the path matches a root folder template.</returns>
    public static bool TryGetValidationData(string path, out (string FolderName, int Level) validationData)
    {
        string? folderName = GetExtractFolderName(path);
        int level = GetLevelByPath(path);

        validationData = (folderName, level);
        // When this returns false, the factory falls back to an exact-path validator.
        return !string.IsNullOrEmpty(validationData.FolderName) || validationData.Level == int.MaxValue;
    }

    private static int GetLevelByPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return int.MinValue;
        }

        // The path must be longer than the prefix, so a bare template such as "*\" gives
        // int.MinValue.
        KeyValuePair<string, int> level = LevelTemplates.Where(t => path.StartsWith(t.Key) && path.Length > t.Key.Length)
            .OrderByDescending(t => t.Key.Length).FirstOrDefault();

        // A default KeyValuePair has a null Key, which means no template matched.
        return level.Key == null ? int.MinValue : level.Value;
    }

    private static string GetExtractFolderName(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        KeyValuePair<string, int> level =
            LevelTemplates.Where(t => path.StartsWith(t.Key)).OrderByDescending(t => t.Key.Length).FirstOrDefault();

        // The folder name is whatever follows the prefix. For example, "*\*\Inbox" gives "Inbox",
        // and "*\" alone gives an empty name.
        return level.Key != null ? path[level.Key.Length..] : string.Empty;
    }
}
