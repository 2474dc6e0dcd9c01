/*
 * Declares two calls: one returns the log file name, one downloads the log as file content.
 */
using ixvoTra.Sync.Application.Common.Models;

namespace ixvoTra.Sync.Application.Hubs;

public interface ILogDownloadService
{
    string GetLogFileName();

    Task<FileContentDto> DownloadLog();
}
