using ixvoTra.Sync.Application.Common.Models;

namespace ixvoTra.Sync.Application.Hubs;

/// <summary>
/// Finds the log file being written now. Serilog rolls the file daily and on size, adding the date
/// (and a counter) to the configured name, e.g. "ixvoTra.Sync.Service20240131.log" or
/// "ixvoTra.Sync.Service20240131_001.log"; the most recently written of them is the current one.
/// </summary>
internal class LogDownloadService : ILogDownloadService
{
    private static readonly string[] LogFilePatterns =
    [
        Path.GetFileNameWithoutExtension(ApplicationConstants.LogServiceFilePath) + "*.log",
        Path.GetFileNameWithoutExtension(ApplicationConstants.LogDesktopFilePath) + "*.log"
    ];

    /// <summary>
    /// Returns null when no log file exists yet.
    /// </summary>
    public string GetLogFileName()
    {
        return Path.GetFileName(GetLogFilePath());
    }

    public async Task<FileContentDto> DownloadLog()
    {
        var filePath = GetLogFilePath();
        if (filePath is null)
        {
            return null;
        }

        // The logger keeps the file open for writing, so it is shared for read and write.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream);

        return new FileContentDto(Path.GetFileName(filePath), memoryStream.ToArray());
    }

    private static string? GetLogFilePath()
    {
        var directory = new DirectoryInfo(ApplicationConstants.LogDirectoryPath);
        if (!directory.Exists)
        {
            return null;
        }

        return LogFilePatterns
            .SelectMany(pattern => directory.EnumerateFiles(pattern))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }
}
