/*
 * Holds the id and conversation id returned when a draft message is created.
 */
namespace ixvoTra.Sync.Application.Common.Models;

public class DraftMessageCreateResponse(string id, string conversationId)
{
    public string Id { get; init; } = id;

    public string ConversationId { get; init; } = conversationId;
}
