/*
 * Internal pair of computer name and path, both required at initialization.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

internal class FolderItemIdModel
{
    public required string ComputerName { get; set; }
    public required string Path { get; set; }
}
