/*
 * Partial or full indexing; Scan uses Partial unless told otherwise.
 */
namespace ixvoTra.Sync.Application.Indexing.Scanning;

public enum IndexingMode
{
    Partial = 1,
    Full = 2
}
