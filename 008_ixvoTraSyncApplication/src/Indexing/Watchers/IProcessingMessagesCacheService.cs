/*
 * Adds and removes paths of messages being saved; each returns a bool.
 */
namespace ixvoTra.Sync.Application.Indexing.Watchers;

public interface IProcessingMessagesCacheService
{
    bool EnqueueSavingMessage(string path);

    bool RemoveSavingMessage(string path);
}
