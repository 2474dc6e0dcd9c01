namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// Query is "&lt;path&gt;|&lt;page&gt;"; IgnoreAcl lists folders without checking the requestor's access.
/// </summary>
public class GetFolderQueryDto
{
    public string Query { get; set; }

    public bool IgnoreAcl { get; set; }
}
