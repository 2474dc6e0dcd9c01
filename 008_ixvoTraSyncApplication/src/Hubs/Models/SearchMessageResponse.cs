namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// One page of found messages; NextCursor is null on the last page.
/// </summary>
public class SearchMessageResponse
{
    public List<SearchMessageResultDto> Messages { get; set; } = [];

    public string? NextCursor { get; set; }
}
