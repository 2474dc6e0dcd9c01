/*
 * Exposes one call that requests a check of storages actuality.
 */
namespace ixvoTra.Sync.Application.Indexing;

public interface IIndexManager
{
    void RequestCheckStoragesActuality();
}
