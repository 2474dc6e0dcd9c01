namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// One page of child folder paths; HasMore tells that a further page exists.
/// </summary>
public class GetFoldersResultModel
{
    public IReadOnlyList<string> Items { get; set; } = [];

    public bool HasMore { get; set; }
}
