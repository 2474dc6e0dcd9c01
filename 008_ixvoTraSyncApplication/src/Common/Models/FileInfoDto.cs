/*
 * Wraps the URL from which a file can be downloaded.
 */
namespace ixvoTra.Sync.Application.Common.Models;

public class FileInfoDto(string downloadUrl)
{
    public string DownloadUrl { get; set; } = downloadUrl;
}
