/*
 * Kinds of index change; numbering starts at 1, so the default zero matches none.
 */
namespace ixvoTra.Sync.Domain.HttpClients.Models;

public enum IndexOperationType
{
    None = 1,
    Insert = 2,
    Delete = 3
}
