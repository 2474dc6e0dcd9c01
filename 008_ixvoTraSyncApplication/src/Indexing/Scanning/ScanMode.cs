/*
 * Chooses folder or message scanning; no member is zero.
 */
namespace ixvoTra.Sync.Application.Indexing.Scanning;

public enum ScanMode
{
    Folders = 1,
    Messages = 2
}
