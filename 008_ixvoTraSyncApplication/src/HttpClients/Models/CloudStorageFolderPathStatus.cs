/*
 * Status values for a cloud storage folder path: None, New or Deleted.
 */
namespace ixvoTra.Sync.Application.HttpClients.Models;

public enum CloudStorageFolderPathStatus
{
    None,
    New,
    Deleted
}
