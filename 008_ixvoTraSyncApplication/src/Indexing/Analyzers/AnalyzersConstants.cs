/*
 * Holds the stop-word set that every English default analyzer in the analyzer containers uses.
 */
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;

namespace ixvoTra.Sync.Application.Indexing.Analyzers;

internal static class AnalyzersConstants
{
    /// <summary>
    /// The final true makes matching ignore case, so "The" is dropped just like "the".
    /// </summary>
    public static readonly CharArraySet StopWordsSet = new(LuceneVersion.LUCENE_48,
        ["but", "be", "with", "such", "then", "for", "no", "will", "not", "are", "and", "their",
            "if", "this", "on", "into", "a", "or", "there", "in", "that", "they", "was", "is", "it",
            "an", "the", "as", "at", "these", "by", "to", "of", "re", "fw"],
        true);
}
