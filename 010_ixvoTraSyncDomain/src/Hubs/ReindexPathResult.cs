/*
 * Carries a status string that reads "Unavailable" until something sets it.
 */
namespace ixvoTra.Sync.Domain.Hubs;

public class ReindexPathResult
{
    public string Status { get; set; } = "Unavailable";
}
