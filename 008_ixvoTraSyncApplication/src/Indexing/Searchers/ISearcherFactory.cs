/*
 * Hands out the folder searcher and the message searcher.
 */
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Searchers;

public interface ISearcherFactory
{
    IFolderSearcher GetFolderSearcher();
    IMessageSearcher GetMessageSearcher();
}
