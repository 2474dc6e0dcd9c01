namespace ixvoTra.Sync.Application.HttpClients.Models.Graph;

public class ToRecipientDto
{
    /// <summary>
    /// Non-nullable but never initialised, so it is null until set.
    /// </summary>
    public EmailAddressDto EmailAddress { get; set; }
}
