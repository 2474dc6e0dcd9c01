/*
 * Carries search text and a storage id with a result limit that defaults to 5 and stays settable
 * afterwards.
 */
using System;

namespace ixvoTra.Sync.Domain.Indexing;

public class FilterRequestOptions
{
    public FilterRequestOptions(string text, Guid storageId, int topCount = 5)
    {
        Text = text;
        StorageId = storageId;
        TopCount = topCount;
    }

    public string Text { get; }
    public Guid StorageId { get; }
    public int TopCount { get; set; }
}
