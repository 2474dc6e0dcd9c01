/*
 * Builds the Lucene fields for one indexed message from a MessageIndex. Identifiers go into
 * untokenized StringFields for exact matching, free text goes into TextFields, and times and
 * counts go into numeric fields. All of these are stored, so search results can be read back.
 * Recipient lists and the HTML body go into NotIndexedFields. List values are flattened into
 * joined strings first, except the reply and reference ids, which become repeated fields.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using ixvoTra.Sync.Application.Helpers;
using ixvoTra.Sync.Application.Indexing.Analyzers;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Application.Indexing.Fields;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Helpers;
using Microsoft.Extensions.Logging;

using System.Linq;
using System.Text.Json;

namespace ixvoTra.Sync.Application.Indexing.Writers;

internal class MessageWriter : BaseWriter<MessageIndex>
{
    public MessageWriter(
        IMessageIndexDirectoryContainer directoryContainer,
        IWriterAnalyzerContainer<MessageIndex> analyzer,
        ILogger<MessageWriter> logger
    )
        : base(directoryContainer, analyzer, logger)
    {
    }

    /// <summary>
    /// Every field is built from the given index on each call, and no state of the writer is read.
    /// </summary>
    protected override IEnumerable<IIndexableField> ExtractDocument(MessageIndex index)
    {
        // Each list is flattened into one comma-separated string, so it is tokenized as a single
        // text; for example, recipients a@x and b@y become "a@x, b@y". These lists have no null
        // fallback, and string.Join throws on a null list.
        var messageRecipients = string.Join(", ", index.MessageRecipients);
        var messageRecipientsNames = string.Join(", ", index.MessageRecipientsNames);
        var messageAttachments = string.Join(", ", index.MessageAttachments);
        // A backslash is appended to the directory name that PathHelper returns, so the stored
        // folder ends in a separator.
        var parentFolder = PathHelper.GetDirectoryName(index.Path) + '\\';
        // ItemId arrives Base64-encoded and is stored decoded, under a field name ending in
        // _as_json.
        var decodedMessageId = Base64Converter.Decode(index.ItemId);
        // A null Acl yields an empty string. Users are joined with a pipe, so u1 and u2 give
        // "u1|u2".
        string accessibleForUsers = string.Join('|', index.Acl ?? []);
        // Each searchable text is indexed three times: the plain field is stored for MessageSearcher
        // to read back, and the _ngram and _whitespace copies are tokenized by whatever analyzer
        // the writer maps to those names.
        List<IIndexableField> fields = new()
        {
            new StringField("path", index.Path, Field.Store.YES),
            new Int64Field("scan_time", index.ScanTime, Field.Store.YES),
            new StringField("storage_id", index.StorageId.ToString(), Field.Store.YES),
            new StringField("item_id_as_json", decodedMessageId, Field.Store.YES),
            new StringField("conversation_id", index.MessageConversationId, Field.Store.YES),
            new TextField("parent_folder", parentFolder, Field.Store.YES),
            new TextField("body", index.MessageBody, Field.Store.YES),
            new TextField("body_ngram", index.MessageBody, Field.Store.YES),
            new TextField("body_whitespace", index.MessageBody, Field.Store.YES),
            new TextField("sender", index.MessageSender, Field.Store.YES),
            new TextField("sender_ngram", index.MessageSender, Field.Store.YES),
            new TextField("sender_whitespace", index.MessageSender, Field.Store.YES),
            new TextField("sender_name", index.MessageSenderName, Field.Store.YES),
            new TextField("sender_name_ngram", index.MessageSenderName, Field.Store.YES),
            new TextField("sender_name_whitespace", index.MessageSenderName, Field.Store.YES),
            new TextField("subject", index.MessageSubject, Field.Store.YES),
            new TextField("subject_ngram", index.MessageSubject, Field.Store.YES),
            new TextField("subject_whitespace", index.MessageSubject, Field.Store.YES),
            new Int64Field("sent_on", index.MessageSentOn, Field.Store.YES),
            new TextField("recipients", messageRecipients, Field.Store.YES),
            new TextField("recipients_ngram", messageRecipients, Field.Store.YES),
            new TextField("recipients_whitespace", messageRecipients, Field.Store.YES),
            new TextField("recipients_names", messageRecipientsNames, Field.Store.YES),
            new TextField("recipients_names_ngram", messageRecipientsNames, Field.Store.YES),
            new TextField("recipients_names_whitespace", messageRecipientsNames, Field.Store.YES),
            new NotIndexedField(
                "to_recipients",
                JsonSerializer.Serialize(index.ToRecipients)
            ),
            new NotIndexedField(
                "cc_recipients",
                JsonSerializer.Serialize(index.CcRecipients)
            ),
            new NotIndexedField(
                "bcc_recipients",
                JsonSerializer.Serialize(index.BccRecipients)
            ),
            new TextField("attachments", messageAttachments, Field.Store.YES),
            new TextField("attachments_ngram", messageAttachments, Field.Store.YES),
            new TextField("attachments_whitespace", messageAttachments, Field.Store.YES),
            new Int32Field("attachments_count", index.MessageAttachmentsCount, Field.Store.YES),
            new NotIndexedField("html_body", index.MessageHtmlBody),
            new Int64Field("created_at", index.MessageCreatedAt, Field.Store.YES),
            new TextField("accessible_for_users", accessibleForUsers, Field.Store.YES),
            new StringField("message_id", index.MessageId, Field.Store.YES),
        };
        // One StringField per id, all under the same name, lets a document match any of several
        // values. An empty list adds no field, while a null list makes Select throw.
        fields.AddRange(index.InReplyToIds.Select(id => new StringField("in_reply_to_id", id, Field.Store.YES)));
        fields.AddRange(index.ReferenceIds.Select(id => new StringField("reference_id", id, Field.Store.YES)));
        return fields;
    }
}
