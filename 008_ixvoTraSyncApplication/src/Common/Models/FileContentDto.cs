/*
 * Pairs a file name with its full content held in memory as bytes.
 */
namespace ixvoTra.Sync.Application.Common.Models;

public class FileContentDto(string fileName, byte[] contentBytes)
{
    public string FileName { get; set; } = fileName;

    public byte[] ContentBytes { get; set; } = contentBytes;
}
