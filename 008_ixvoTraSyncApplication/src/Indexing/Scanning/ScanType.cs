/*
 * Marks a scan manual or automatic; Scan defaults to Auto.
 */
namespace ixvoTra.Sync.Application.Indexing.Scanning;

public enum ScanType
{
    Manual = 1,
    Auto = 2,
}
