namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// Credentials to check, and the account whose SID is asked for.
/// </summary>
public class WindowsUserSidQuery
{
    public string Username { get; set; }

    public string Domain { get; set; }

    public string Password { get; set; }

    public string AccountName { get; set; }
}
