/*
 * Keeps a thread-safe set of paths being saved: enqueue returns false while a path is already
 * held, and remove returns false if the path is absent.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Application.Indexing.Watchers;

internal class ProcessingMessagesCacheService : IProcessingMessagesCacheService
{
    #region Fields

    private readonly ConcurrentDictionary<string, byte> _savingMessages = new(StringComparer.OrdinalIgnoreCase);

    #endregion

    public bool EnqueueSavingMessage(string path)
    {
        // Resolving to a full path lets relative and absolute forms of one path reach the same
        // key.
        return _savingMessages.TryAdd(Path.GetFullPath(path), default);
    }

    public bool RemoveSavingMessage(string path)
    {
        return _savingMessages.TryRemove(Path.GetFullPath(path), out _);
    }
}
