namespace ixvoTra.Sync.Application.Indexing.Enumerators;

public class StorageFolderEntry : BaseStorageEntry
{
    public StorageFolderEntry(
        string path,
        long createdAt,
        string itemId,
        string? webUrl,
        IReadOnlyList<string> acl,
        bool isReadOnly,
        string? referenceNumber = null)
        : base(path, createdAt, itemId, acl)
    {
        // WebUrl stays null when the storage gives none, but ReferenceNumber is stored as an empty
        // string instead of null, so readers never need a null check.
        WebUrl = webUrl;
        IsReadOnly = isReadOnly;
        ReferenceNumber = referenceNumber ?? string.Empty;
    }

    /// <summary>
    /// Web URL of this folder; null when the storage provides none.
    /// </summary>
    public string? WebUrl { get; set; }

    /// <summary>
    /// True when the folder's data may not be edited from the desktop.
    /// </summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>
    /// SharePoint <c>ReferenceNumber</c> metadata value for the site or folder.
    /// Empty string when not configured by the admin.
    /// </summary>
    public string ReferenceNumber { get; }
}
