/*
 * Fits in one signed byte; None is the zero default.
 */
namespace ixvoTra.Sync.Shared.Indexing;

public enum SortOrder : sbyte
{
    None = 0,
    Asc = 1,
    Desc = -1
}
