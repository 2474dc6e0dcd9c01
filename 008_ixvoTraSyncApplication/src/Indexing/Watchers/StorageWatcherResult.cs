/*
 * Describes one detected file change: its storage, its path and the previous path for renames, a
 * timestamp, the change type, a message flag and a retry counter. Equality uses only the change
 * type, the paths and the storage id. Repeated events for the same change therefore compare equal
 * in hash-based collections, even when their timestamps or attempt counts differ.
 */
using System.Diagnostics;

namespace ixvoTra.Sync.Application.Indexing.Watchers;

[DebuggerDisplay("({ChangeType}) {FullPath}")]
internal class StorageWatcherResult
{
    #region Fields

    public static readonly TimeSpan ProcessingDelay = TimeSpan.FromSeconds(5);
    public const int MaxFailedProcessingCount = 5;
    private int _processingAttempt;

    #endregion

    #region Constructors

    public StorageWatcherResult(
        Guid storageId,
        string fullPath,
        long createdAt,
        WatcherChangeTypes changeType,
        bool isMessage,
        string? oldFullPath = null,
        int processingAttempt = 0
    )
    {
        ChangeType = changeType;
        FullPath = fullPath;
        OldFullPath = oldFullPath;
        CreatedAt = createdAt;
        StorageId = storageId;
        IsMessage = isMessage;
        _processingAttempt = processingAttempt;
    }

    #endregion

    #region Properties

    public WatcherChangeTypes ChangeType { get; }

    public string FullPath { get; }

    public string? OldFullPath { get; }

    public long CreatedAt { get; }

    public Guid StorageId { get; }

    public bool IsMessage { get; }

    public int ProcessingAttempt => _processingAttempt;

    #endregion

    #region Public methods

    public void IncrementProcessingAttempt()
    {
        // Interlocked keeps concurrent increments from being lost when several threads retry the
        // same item.
        Interlocked.Increment(ref _processingAttempt);
    }

    #endregion

    #region Overrides

    public override bool Equals(object? obj)
    {
        // Paths are compared with ==, which is ordinal and case-sensitive, so paths that differ
        // only in letter case are distinct.
        if (obj is StorageWatcherResult result
            && ChangeType == result.ChangeType
            && FullPath == result.FullPath
            && OldFullPath == result.OldFullPath
           )
        {
            return StorageId.Equals(result.StorageId);
        }
        return false;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ChangeType, FullPath, OldFullPath, StorageId);
    }

    #endregion
}
