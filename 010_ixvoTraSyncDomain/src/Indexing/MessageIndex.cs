/*
 * Index document for an email message that extends the base fields with body, HTML body, sender,
 * subject, recipients, attachments, dates, and conversation and threading ids. Body, sender,
 * sender name, subject, recipients, recipient names and attachments each have English, n-gram and
 * whitespace field names. Message values are init-only, so they are given in an object initializer
 * next to one of the two constructors and stay fixed afterwards.
 */
using System;
using System.Collections.Generic;

namespace ixvoTra.Sync.Domain.Indexing;

public class MessageIndex : BaseIndex
{
    /// <summary>
    /// The English variants use the bare names, such as "body" and "sender", while the n-gram and
    /// whitespace variants add a suffix.
    /// </summary>
    public const string BodyEnglishFieldName = "body";
    public const string BodyNGramFieldName = "body_ngram";
    public const string BodyWhitespaceFieldName = "body_whitespace";

    public const string SenderEnglishFieldName = "sender";
    public const string SenderNGramFieldName = "sender_ngram";
    public const string SenderWhitespaceFieldName = "sender_whitespace";

    public const string SenderNameEnglishFieldName = "sender_name";
    public const string SenderNameNGramFieldName = "sender_name_ngram";
    public const string SenderNameWhitespaceFieldName = "sender_name_whitespace";

    public const string SubjectEnglishFieldName = "subject";
    public const string SubjectNGramFieldName = "subject_ngram";
    public const string SubjectWhitespaceFieldName = "subject_whitespace";

    public const string RecipientsEnglishFieldName = "recipients";
    public const string RecipientsNGramFieldName = "recipients_ngram";
    public const string RecipientsWhitespaceFieldName = "recipients_whitespace";

    public const string RecipientsNamesEnglishFieldName = "recipients_names";
    public const string RecipientsNamesNGramFieldName = "recipients_names_ngram";
    public const string RecipientsNamesWhitespaceFieldName = "recipients_names_whitespace";

    public const string ToRecipientsFieldName = "to_recipients";
    public const string CcRecipientsFieldName = "cc_recipients";
    public const string BccRecipientsFieldName = "bcc_recipients";

    public const string AttachmentsEnglishFieldName = "attachments";
    public const string AttachmentsNGramFieldName = "attachments_ngram";
    public const string AttachmentsWhitespaceFieldName = "attachments_whitespace";
    public const string AttachmentsCountFieldName = "attachments_count";
    public const string SentOnFieldName = "sent_on";
    public const string CreatedAtFieldName = "created_at";
    public const string HtmlBodyFieldName = "html_body";
    public const string ParentFolderFieldName = "parent_folder";
    public const string ConversationIdFieldName = "conversation_id";
    public const string MessageIdFieldName = "message_id";
    public const string InReplyToIdFieldName = "in_reply_to_id";
    public const string ReferenceIdFieldName = "reference_id";
    
    public MessageIndex(string path, Guid storageId, string itemId, IReadOnlyList<string> acl)
        : base(path, storageId, itemId, acl)
    {
    }

    /// <summary>
    /// Short form for when no item id or access list is known: ItemId becomes an empty string and
    /// Acl an empty list, so neither is null.
    /// </summary>
    public MessageIndex(string path, Guid storageId)
        : base(path, storageId, string.Empty, [])
    {
    }

    /// <summary>
    /// String and list properties default to empty, so leaving one out of the initializer gives an
    /// empty value rather than null.
    /// </summary>
    public string MessageBody { get; init; } = string.Empty;

    public string MessageHtmlBody { get; init; } = string.Empty;

    /// <summary>
    /// Held as a long number rather than a DateTime, and so is MessageCreatedAt.
    /// </summary>
    public long MessageSentOn { get; init; }

    public string MessageSender { get; init; } = string.Empty;

    public string MessageSenderName { get; init; } = string.Empty;

    public string MessageSubject { get; init; } = string.Empty;

    public List<string> MessageAttachments { get; init; } = [];

    public int MessageAttachmentsCount { get; init; }

    public List<string> MessageRecipients { get; init; } = [];

    public List<string> MessageRecipientsNames { get; init; } = [];

    /// <summary>
    /// Unlike the string lists above, the per-kind recipient lists have no default and stay null
    /// unless initialized.
    /// </summary>
    public List<EmailAddress>? ToRecipients { get; init; }

    public List<EmailAddress>? CcRecipients { get; init; }

    public List<EmailAddress>? BccRecipients { get; init; }

    public long MessageCreatedAt { get; init; }

    public string MessageConversationId { get; init; } = string.Empty;

    public string MessageId { get; init; } = string.Empty;

    public List<string> InReplyToIds { get; init; } = [];

    public List<string> ReferenceIds { get; init; } = [];

    /// <summary>
    /// Nullable, and separate from MessageConversationId, which defaults to empty; each is set on
    /// its own.
    /// </summary>
    public string? ConversationId { get; init; }
}
