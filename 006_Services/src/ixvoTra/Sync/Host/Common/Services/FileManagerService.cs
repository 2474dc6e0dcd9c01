/*
 * Implements the file-manager contract by logging a warning with the requested location and then
 * completing at once. Nothing is opened.
 */
using ixvoTra.Sync.Application.Services;
using Microsoft.Extensions.Logging;
using ixvoTra.Sync.Shared.Extensions;

namespace ixvoTra.Sync.Host.Common.Services;

public class FileManagerService : IFileManagerService
{
    private readonly ILogger<FileManagerService> _logger;

    public FileManagerService(ILogger<FileManagerService> logger)
    {
        _logger = logger;
    }

    public Task Open(string location)
    {
        // Returns Task.CompletedTask, so callers see success even though the location was not
        // opened.
        _logger.Warning($"Unable to open location from WindowsService - \"{location}\"");

        return Task.CompletedTask;
    }
}
