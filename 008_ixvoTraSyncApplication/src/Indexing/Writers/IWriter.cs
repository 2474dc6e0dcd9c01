/*
 * Lucene write operations for one index type: batch insert, remove, update, commit, clear all, and
 * merge segments.
 */
using Lucene.Net.Search;

using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Indexing.Writers;

public interface IWriter<TIndex>
    where TIndex : BaseIndex
{
    void Insert(IReadOnlyList<TIndex> indexes);
    void Remove(IReadOnlyList<TIndex> indexes);
    /// <summary>
    /// Removes by Lucene Query instead of by a list of records.
    /// </summary>
    void Remove(Query query);
    void Update(IReadOnlyList<TIndex> indexes);
    void Commit();
    void RemoveAll();
    void MergeSegments();
}
