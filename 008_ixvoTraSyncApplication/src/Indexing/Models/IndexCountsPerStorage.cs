/*
 * Holds two per-storage tallies keyed by storage id, one for folders and one for messages. The
 * constructor stores the given dictionaries as they are and exposes them read-only.
 */
namespace ixvoTra.Sync.Application.Indexing.Models;

public sealed class IndexCountsPerStorage
{
    public IndexCountsPerStorage(
        IReadOnlyDictionary<Guid, int> folderCountPerStorage,
        IReadOnlyDictionary<Guid, int> messageCountPerStorage)
    {
        FolderCountPerStorage = folderCountPerStorage;
        MessageCountPerStorage = messageCountPerStorage;
    }

    public IReadOnlyDictionary<Guid, int> FolderCountPerStorage { get; }

    public IReadOnlyDictionary<Guid, int> MessageCountPerStorage { get; }
}
