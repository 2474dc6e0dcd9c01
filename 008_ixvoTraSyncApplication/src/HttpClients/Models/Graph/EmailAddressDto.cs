namespace ixvoTra.Sync.Application.HttpClients.Models.Graph;

/// <summary>
/// A mailbox; the display name may be null.
/// </summary>
public class EmailAddressDto(string? name, string address)
{
    public string? Name { get; set; } = name;

    public string Address { get; set; } = address;
}
