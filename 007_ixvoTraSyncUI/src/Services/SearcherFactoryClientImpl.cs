using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Hands out the client-side searchers registered in the container, which search over gRPC.
/// </summary>
internal class SearcherFactoryClientImpl : ISearcherFactory
{
    private readonly IFolderSearcher _folderSearcher;
    private readonly IMessageSearcher _messageSearcher;

    public SearcherFactoryClientImpl(IFolderSearcher folderSearcher, IMessageSearcher messageSearcher)
    {
        _folderSearcher = folderSearcher;
        _messageSearcher = messageSearcher;
    }

    public IFolderSearcher GetFolderSearcher() => _folderSearcher;

    public IMessageSearcher GetMessageSearcher() => _messageSearcher;
}
