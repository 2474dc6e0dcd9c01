/*
 * Holds a message body, which the parameterless constructor starts as an empty string.
 */
namespace ixvoTra.Sync.Domain.Indexing;

public class MessageDto
{
    public MessageDto() : this(string.Empty)
    {
    }

    public MessageDto(string body)
    {
        Body = body;
    }

    public string Body { get; set; }
}
