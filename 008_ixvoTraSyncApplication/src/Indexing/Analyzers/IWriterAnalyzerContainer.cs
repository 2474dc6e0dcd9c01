using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

/// <summary>
/// Index-time analyzer of one index kind; the type parameter only tells the registrations apart.
/// </summary>
internal interface IWriterAnalyzerContainer<TIndex> : IAnalyzerContainer
    where TIndex : BaseIndex
{
}
