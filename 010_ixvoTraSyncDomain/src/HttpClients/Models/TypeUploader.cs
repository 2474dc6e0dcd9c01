/*
 * Whether an upload was manual or automatic; values start at 1.
 */
namespace ixvoTra.Sync.Domain.HttpClients.Models;

public enum TypeUploader
{
    Manual = 1,
    Auto = 2
}
