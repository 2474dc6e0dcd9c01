/*
 * Carries one Windows account SID, as a string, over the hub.
 */
namespace ixvoTra.Sync.Application.Hubs.Models;

public class WindowsUserSidDto
{
    public string Sid { get; set; }
}
