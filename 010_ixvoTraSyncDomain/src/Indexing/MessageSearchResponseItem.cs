/*
 * Message search hit that extends the base hit with message id, subject, sender, sent time,
 * recipients, attachments, score and conversation id, all settable.
 */
using System;
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

/// <summary>
/// Search hit for a message. Message fields beyond the base ones are optional; the long
/// constructor sets the main ones, the others are set after construction.
/// </summary>
public class MessageSearchResponseItem : SearchResponseItem
{
    /// <summary>
    /// Sets only the base fields; the message fields keep their defaults (null, zero,
    /// DateTime.MinValue) until assigned.
    /// </summary>
    public MessageSearchResponseItem(Guid storageId, string path, string itemId, string webUrl, IReadOnlyList<string> acl)
        : base(storageId, path, itemId, webUrl, acl)
    {
    }

    /// <summary>
    /// Passes an empty web URL to the base, so hits built this way have an empty WebUrl.
    /// ToRecipients, CcRecipients, BccRecipients and ConversationId are not taken here and are left
    /// for the caller to set.
    /// </summary>
    public MessageSearchResponseItem(Guid storageId, string path, string? messageId, string? messageSubject, EmailAddress? sender, DateTime sentOn, List<EmailAddress>? recipients, List<string>? attachments, int attachmentsCount, string itemId, int score, IReadOnlyList<string> acl)
        : base(storageId, path, itemId, string.Empty, acl)
    {
        MessageId = messageId;
        MessageSubject = messageSubject;
        Sender = sender;
        SentOn = sentOn;
        Recipients = recipients;
        Attachments = attachments;
        AttachmentsCount = attachmentsCount;
        Score = score;
    }

    public string? MessageId { get; set; }
    public string? MessageSubject { get; set; }
    public EmailAddress? Sender { get; set; }
    public DateTime SentOn { get; set; }
    public List<EmailAddress>? Recipients { get; set; }
    public List<EmailAddress>? ToRecipients { get; set; }
    public List<EmailAddress>? CcRecipients { get; set; }
    public List<EmailAddress>? BccRecipients { get; set; }
    public List<string>? Attachments { get; set; }
    public int AttachmentsCount { get; set; }
    public int Score { get; set; }
    public string? ConversationId { get; set; }
}
