namespace ixvoTra.Sync.Application.HttpClients.Models;

/// <summary>
/// Query object of a list request. No paging is set, so the backend returns its whole list.
/// </summary>
public class GetListInput
{
}
