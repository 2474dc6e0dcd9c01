/*
 * Describes one message hit of a message search: where it is stored, its id, subject, sender,
 * sending time, recipients split by kind, attachment names and count, a score and a conversation
 * id.
 */
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Hubs.Models;

/// <summary>
/// A message found by a message search.
/// </summary>
public class SearchMessageResultDto
{
    public string Path { get; set; }

    public Guid StorageId { get; set; }

    public string MessageId { get; set; }

    public string? Subject { get; set; }

    public EmailAddress? Sender { get; set; }

    public DateTime SentOn { get; set; }

    public List<string>? Attachments { get; set; }

    /// <summary>
    /// Not nullable, unlike the Attachments list.
    /// </summary>
    public int AttachmentsCount { get; set; }

    public List<EmailAddress>? Recipients { get; set; }

    public List<EmailAddress>? ToRecipients { get; set; }

    public List<EmailAddress>? CcRecipients { get; set; }

    public List<EmailAddress>? BccRecipients { get; set; }

    public int Score { get; set; }

    public string? ConversationId { get; set; }
}
