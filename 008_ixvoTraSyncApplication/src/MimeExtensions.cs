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
}
