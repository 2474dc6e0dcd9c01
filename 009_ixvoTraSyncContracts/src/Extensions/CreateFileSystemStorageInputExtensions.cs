/*
 * Converts storage-creation input between domain and protobuf forms and copies the path and
 * computer name as they are. The optional sync instance Guid travels as a string, and an empty
 * string stands for null.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class CreateFileSystemStorageInputExtensions
{
    public static CreateFileSystemStorageInputProto ToProto(this CreateFileSystemStorageInput self)
    {
        return new CreateFileSystemStorageInputProto
        {
            Path = self.Path,
            ComputerName = self.ComputerName,
            SyncInstanceId = self.SyncInstanceId?.ToString() ?? string.Empty
        };
    }

    public static CreateFileSystemStorageInput ToDomain(this CreateFileSystemStorageInputProto self)
    {
        // Non-empty text that is not a Guid makes Guid.Parse throw FormatException.
        return new CreateFileSystemStorageInput
        {
            Path = self.Path,
            ComputerName = self.ComputerName,
            SyncInstanceId = !string.IsNullOrEmpty(self.SyncInstanceId)
                ? Guid.Parse(self.SyncInstanceId) : null
        };
    }
}
