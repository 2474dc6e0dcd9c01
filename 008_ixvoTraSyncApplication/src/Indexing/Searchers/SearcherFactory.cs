using ixvoTra.Sync.Domain.Indexing;
using Microsoft.Extensions.DependencyInjection;

namespace ixvoTra.Sync.Application.Indexing.Searchers;

/// <summary>
/// Hands out the registered searchers, resolved on first use so that services the searchers
/// depend on may themselves take the factory.
/// </summary>
internal class SearcherFactory : ISearcherFactory
{
    private readonly IServiceProvider _serviceProvider;

    public SearcherFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IFolderSearcher GetFolderSearcher() => _serviceProvider.GetRequiredService<IFolderSearcher>();

    public IMessageSearcher GetMessageSearcher() => _serviceProvider.GetRequiredService<IMessageSearcher>();
}
