namespace ixvoTra.Sync.Application.HttpClients.Models.Graph;

/// <summary>
/// A draft message as the mail API creates it; attachments stay null when there are none.
/// </summary>
public class DraftMessageCreateRequest
{
    public string? Subject { get; set; }

    public BodyDto? Body { get; set; }

    public List<ToRecipientDto> ToRecipients { get; set; } = [];

    public List<AttachmentDto>? Attachments { get; set; }
}
