namespace ixvoTra.Sync.Domain.Indexing;

public class MessageDto
{
    /// <summary>
    /// Only the body is carried, and it can be replaced after construction.
    /// </summary>
    public MessageDto() : this(string.Empty)
    {
    }

    public MessageDto(string body)
    {
        Body = body;
    }

    public string Body { get; set; }
}
