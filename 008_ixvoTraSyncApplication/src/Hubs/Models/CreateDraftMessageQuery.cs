namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A reply, reply-all or forward draft of a stored message, created in the user's mailbox with
/// OutlookToken.
/// </summary>
public class CreateDraftMessageQuery : MessageBaseQuery
{
    public RespondType RespondType { get; set; }

    public string OutlookToken { get; set; }
}
