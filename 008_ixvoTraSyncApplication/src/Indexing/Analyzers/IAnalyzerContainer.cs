/*
 * Exposes a single Lucene.NET Analyzer through a read-only property.
 */
using Lucene.Net.Analysis;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal interface IAnalyzerContainer
{
    Analyzer Analyzer { get; }
}
