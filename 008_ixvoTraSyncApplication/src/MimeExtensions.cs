using MimeKit;

namespace ixvoTra.Sync.Application;

public static class MimeExtensions
{
    public static string ConversationHeader = "X-Conversation-Id";

    /// <summary>
    /// Returns the conversation id header value, or an empty string when the header is absent or
    /// has no value, never null.
    /// </summary>
    public static string GetConversationHeader(this MimeMessage message)
    {
        if (!message.Headers.Contains(ConversationHeader))
        {
            return string.Empty;
        }

        return message.Headers[ConversationHeader] ?? string.Empty;
    }

    /// <summary>
    /// The file name of an attachment: a part's own file name, or for an attached message the
    /// name it was attached under, else its subject with ".eml". Never null.
    /// </summary>
    public static string GetAttachmentFileName(this MimeEntity entity)
    {
        if (entity is MimePart mimePart)
        {
            return mimePart.FileName ?? string.Empty;
        }

        if (!string.IsNullOrEmpty(entity.ContentDisposition?.FileName))
        {
            return entity.ContentDisposition.FileName;
        }

        if (!string.IsNullOrEmpty(entity.ContentType?.Name))
        {
            return entity.ContentType.Name;
        }

        return entity is MessagePart messagePart
            ? $"{messagePart.Message?.Subject}.eml"
            : string.Empty;
    }
}
