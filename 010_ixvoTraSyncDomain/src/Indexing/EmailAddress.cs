/*
 * Holds an email address with an optional user name, which defaults to null.
 */
namespace ixvoTra.Sync.Domain.Indexing;

public class EmailAddress
{
    public EmailAddress(string email, string? username = null)
    {
        UserName = username;
        Email = email;
    }

    public string? UserName { get; set; }
    public string Email { get; set; }
}
