/*
 * Reads .eml MIME messages with MimeKit, from a local path or a stream (including content fetched
 * from cloud storage), and turns them into search-index records, attachment downloads, streamed
 * attachments, HTML with inline images embedded, and reply draft requests. Most overrides load a
 * MimeMessage from their source, rewinding streams first, and hand it to a private overload that
 * does the work; the `using` declarations dispose the message once that awaited work finishes.
 * Attachment downloads, streaming and counts go through EnumerateDownloadableParts, which walks
 * the MIME tree and skips inline images. Drafts and single-file lookups use message.Attachments
 * directly. The only shared state is the two injected services.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Application.Signatures;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using MimeKit;
using MimeKit.Text;
using NUglify;
using AttachmentDto = ixvoTra.Sync.Application.HttpClients.Models.Graph.AttachmentDto;
using MimeMessage = MimeKit.MimeMessage;
using MimePart = MimeKit.MimePart;

namespace ixvoTra.Sync.Application.Indexing.FileParsers;

public class EmlMessageParser : BaseMessageParser
{
    /// <summary>
    /// Used only when building a draft, to produce the body with the signature wrapped in.
    /// </summary>
    private readonly ISignatureService _signatureService;
    /// <summary>
    /// Used only by the storage-based HTML overload to fetch the raw message content.
    /// </summary>
    private readonly ICloudStorageProviderContext _cloudStorageProviderContext;

    public EmlMessageParser(
        ISignatureService signatureService,
        ICloudStorageProviderContext cloudStorageProviderContext)
    {
        _signatureService = signatureService;
        _cloudStorageProviderContext = cloudStorageProviderContext;
    }

    protected override async Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(Regex regex, string filePath, string htmlBody)
    {
        // Awaiting the inner call before returning keeps the message undisposed until the
        // replacement is finished.
        using var mimeMessage = await MimeMessage.LoadAsync(filePath);
        return await GetHtmlBodyWithEmbeddedAttachmentsImpl(mimeMessage, regex, htmlBody);
    }

    protected override async Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(
        Regex regex,
        StorageDto storage,
        string filePath,
        string htmlBody,
        string? integrationToken = null)
    {
        // The content stream is disposed asynchronously after the message has been parsed from it.
        await using var stream =
            await _cloudStorageProviderContext.GetContent(filePath, storage.Id, storage.Type,
                storage.ServiceEndpoint, integrationToken);

        // If the storage returns no content, the HTML body given is returned.
        if (stream is null)
            return htmlBody;

        // Rewinds because the provider's stream position is not known; this requires a seekable
        // stream, as Stream.Seek throws on one that is not.
        stream.Seek(0, SeekOrigin.Begin);
        using var mimeMessage = await MimeMessage.LoadAsync(stream);
        return await GetHtmlBodyWithEmbeddedAttachmentsImpl(mimeMessage, regex, htmlBody);
    }

    public override MessageIndex Parse(string filePath, long createdAt, Guid storageId, string itemId, IReadOnlyList<string> acl, CancellationToken cancellationToken = default)
    {
        // The cancellation token reaches only the load; the mapping in the private Parse runs
        // without it.
        using var message = MimeMessage.Load(filePath, cancellationToken);
        // The file path becomes the index path here, while the stream overload uses the caller's
        // urlPath instead.
        return Parse(message, filePath, createdAt, storageId, itemId, acl);
    }

    public override MessageIndex Parse(Stream stream, string urlPath, long createdAt, Guid storageId, string itemId, IReadOnlyList<string> acl, CancellationToken cancellationToken = default)
    {
        // Every stream overload rewinds first, so a stream that was already read, for example to
        // hash it, still parses from its first byte.
        stream.Seek(0, SeekOrigin.Begin);
        using var message = MimeMessage.Load(stream, cancellationToken);
        return Parse(message, urlPath, createdAt, storageId, itemId, acl);
    }

    public override async Task<FileContentDto?> GetAttachmentAsync(string filePath, string fileName, CancellationToken cancellationToken = default)
    {
        using var message = MimeMessage.Load(filePath, cancellationToken);
        return await GetAttachmentAsync(message, fileName, cancellationToken);
    }

    public override async Task<FileContentDto?> GetAttachmentAsync(Stream stream, string fileName, CancellationToken cancellationToken = default)
    {
        stream.Seek(0, SeekOrigin.Begin);
        using var message = MimeMessage.Load(stream, cancellationToken);
        return await GetAttachmentAsync(message, fileName, cancellationToken);
    }

    public override async Task<List<FileContentDto>> GetAttachmentsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        using var message = await MimeMessage.LoadAsync(filePath, cancellationToken);
        return await GetAttachmentsAsync(message, cancellationToken);
    }

    public override async Task<List<FileContentDto>> GetAttachmentsAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        stream.Seek(0, SeekOrigin.Begin);
        using var message = await MimeMessage.LoadAsync(stream, cancellationToken);
        return await GetAttachmentsAsync(message, cancellationToken);
    }

    public override async IAsyncEnumerable<ParsedMessageAttachment> ReadAttachmentsAsync(Stream source, string fileName, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Rewinding through Position has the same effect as Seek to the beginning and has the same
        // need for a seekable source.
        source.Position = 0L;

        // Passing true makes MimeKit load the message persistently, so part contents are read from
        // the source on demand; the source must stay open until enumeration ends.
        using var message = await MimeMessage.LoadAsync(source, true, cancellationToken);
        // With no name, every downloadable part is returned; with a name, only the first
        // attachment matching case-insensitively, so duplicates after the first are ignored.
        var attachments = fileName is null
            ? EnumerateDownloadableParts(message.Body)
            : message.Attachments
                .Where(attachment =>
                    attachment.GetAttachmentFileName().Equals(fileName, StringComparison.OrdinalIgnoreCase))
                .Take(1);

        foreach (var attachment in attachments)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A requested name is reused as given, so the caller's spelling wins over the
            // attachment's own.
            var attachmentFileName = fileName ?? GetDownloadFileName(attachment);
            switch (attachment)
            {
                // An attached message is not copied up front; the delegate writes the whole
                // embedded message, headers included, when the consumer asks for it.
                case MessagePart messagePart:
                    await using (var parsed = new ParsedMessageAttachment(
                                     attachmentFileName,
                                     (destination, token) => messagePart.Message.WriteToAsync(destination, token),
                                     cancellationToken))
                    {
                        // Each yielded item is disposed when the consumer moves to the next one or
                        // stops, so its content must be read before advancing.
                        yield return parsed;
                    }
                    break;

                // Content.Open returns the decoded content, so the consumer gets the file bytes,
                // not base64. Parts without content, and any other entity type, are skipped
                // silently.
                case MimePart mimePart when mimePart.Content is not null:
                    await using (var parsed = new ParsedMessageAttachment(attachmentFileName, mimePart.Content.Open()))
                    {
                        yield return parsed;
                    }
                    break;
            }
        }
    }

    public override async Task<DraftMessageCreateRequest> CreateDraftMessage(string path, RespondType respondType, SignatureBuilderOptions options, CancellationToken cancellationToken = default)
    {
        using var message = await MimeMessage.LoadAsync(path, cancellationToken);
        return await CreateDraftMessage(message, respondType, options, cancellationToken);
    }

    public override async Task<DraftMessageCreateRequest> CreateDraftMessage(Stream stream, RespondType respondType, SignatureBuilderOptions options, CancellationToken cancellationToken = default)
    {
        stream.Seek(0, SeekOrigin.Begin);
        using var message = await MimeMessage.LoadAsync(stream, cancellationToken);
        return await CreateDraftMessage(message, respondType, options, cancellationToken);
    }

    /// <summary>
    /// The regex must define a named group "cid" and match the whole src attribute, since the
    /// entire match is replaced. For example, a match on src="cid:logo@x" with a part whose
    /// Content-ID is "LOGO@x" becomes src="data:image/png;base64,…". A cid with no matching part is
    /// left unchanged. The work is synchronous and wrapped in a completed task.
    /// </summary>
    private Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(MimeMessage mimeMessage, Regex regex, string htmlBody)
    {
        // BodyParts yields every leaf part, not only attachments, so inline images in related
        // parts are found too. The query is deferred and rescanned for each match.
        var attachments = mimeMessage.BodyParts.OfType<MimePart>();
        var result = regex.Replace(htmlBody, match =>
        {
            var cid = match.Groups["cid"].Value;
            var attachment = attachments
                .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.ContentId) &&
                                     p.ContentId.Equals(cid, StringComparison.OrdinalIgnoreCase));
            if (attachment is null)
                return match.Value;

            using var memoryStream = new MemoryStream();
            // Decoding strips the transfer encoding, so the data URI holds the real image bytes
            // re-encoded as base64.
            attachment.Content.DecodeTo(memoryStream);
            var base64String = Convert.ToBase64String(memoryStream.ToArray());
            var mime = attachment.ContentType.MimeType;

            return $"src=\"data:{mime};base64,{base64String}\"";
        });

        return Task.FromResult(result);
    }

    private async Task<DraftMessageCreateRequest> CreateDraftMessage(MimeMessage message, RespondType respondType, SignatureBuilderOptions options, CancellationToken cancellationToken = default)
    {
        // GetRecipients(false) supplies the reply's To list, and the same list is passed to the
        // signature service.
        var recipientsTo = message
            .GetRecipients(false)
            .Select(x => new ToRecipientDto
            {
                EmailAddress = new EmailAddressDto(x.Name, x.Address)
            })
            .ToList();

        var body = _signatureService.WrapSignatureToBodyEml(message, recipientsTo, options);
        // A message with no From mailbox yields an empty sender rather than null.
        var sender = message.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;

        return await CreateDraftMessage(
            message.Subject,
            sender,
            recipientsTo,
            respondType,
            body,
            () => GetVisibleAttachments(message.Attachments, cancellationToken));
    }

    /// <summary>
    /// Unlike downloads, this uses message.Attachments, so inline-image filtering does not apply;
    /// entities that are neither a message nor a MIME part are dropped.
    /// </summary>
    private async Task<List<AttachmentDto>> GetVisibleAttachments(
        IEnumerable<MimeEntity> messageAttachments,
        CancellationToken cancellationToken)
    {
        var attachments = new List<AttachmentDto>();
        foreach (var attachment in messageAttachments)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var content = await GetAttachmentContentAsync(attachment, cancellationToken);
            if (content is null)
                continue;

            attachments.Add(new AttachmentDto(attachment.GetAttachmentFileName(), content, attachment.ContentType.MimeType));
        }

        return attachments;
    }

    /// <summary>
    /// The returned DTO carries the requested name, not the attachment's. The result is null both
    /// when nothing matches and when the match has no readable content.
    /// </summary>
    private async Task<FileContentDto?> GetAttachmentAsync(MimeMessage message, string fileName, CancellationToken cancellationToken = default)
    {
        var attachment = message.Attachments
            .FirstOrDefault(x => x.GetAttachmentFileName().Equals(fileName, StringComparison.OrdinalIgnoreCase));

        if (attachment is null)
            return null;

        var content = await GetAttachmentContentAsync(attachment, cancellationToken);
        return content is null ? null : new FileContentDto(fileName, content);
    }

    /// <summary>
    /// Names come from GetDownloadFileName, so two parts with the same name both appear under that
    /// name.
    /// </summary>
    private async Task<List<FileContentDto>> GetAttachmentsAsync(MimeMessage message, CancellationToken cancellationToken)
    {
        var attachments = new List<FileContentDto>();

        foreach (var attachment in EnumerateDownloadableParts(message.Body))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var content = await GetAttachmentContentAsync(attachment, cancellationToken);
            if (content is null)
                continue;

            attachments.Add(new FileContentDto(GetDownloadFileName(attachment), content));
        }

        return attachments;
    }

    /// <summary>
    /// Depth-first walk using an explicit stack instead of recursion. An attached message is
    /// returned whole and never opened, so parts inside it are not listed separately. A null entity
    /// yields nothing.
    /// </summary>
    private static IEnumerable<MimeEntity> EnumerateDownloadableParts(MimeEntity? entity)
    {
        if (entity is null)
            yield break;

        var pending = new Stack<MimeEntity>();
        pending.Push(entity);

        while (pending.TryPop(out var current))
        {
            switch (current)
            {
                case Multipart multipart:
                    // Children are pushed in reverse so they pop in document order: for a
                    // multipart [A, B, C], C, B and A are pushed and A is visited first.
                    for (var i = multipart.Count - 1; i >= 0; i--)
                        pending.Push(multipart[i]);
                    break;

                case MessagePart messagePart when !IsInline(messagePart):
                    yield return messagePart;
                    break;

                case MimePart { } mimePart when IsDownloadable(mimePart):
                    yield return mimePart;
                    break;
            }
        }
    }

    /// <summary>
    /// A part counts as downloadable when it is not an inline image and is either marked as an
    /// attachment or carries a name from any of the three header sources.
    /// </summary>
    private static bool IsDownloadable(MimePart part)
    {
        if (IsInline(part))
            return false;

        return part.IsAttachment ||
               !string.IsNullOrWhiteSpace(part.FileName) ||
               !string.IsNullOrWhiteSpace(part.ContentDisposition?.FileName) ||
               !string.IsNullOrWhiteSpace(part.ContentType.Name);
    }

    /// <summary>
    /// Only images are ever treated as inline. An image/png with a Content-ID counts as inline even
    /// when its disposition says attachment, while a PDF with inline disposition does not.
    /// </summary>
    private static bool IsInline(MimeEntity part)
    {
        if (!part.ContentType.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return false;

        return part.ContentDisposition?.Disposition?.Equals(ContentDisposition.Inline, StringComparison.OrdinalIgnoreCase) == true ||
               !string.IsNullOrWhiteSpace(part.ContentId);
    }

    /// <summary>
    /// The name is taken from the part's FileName, then the disposition's filename, then the
    /// content type's name parameter, using the first non-empty one.
    /// </summary>
    private static string GetDownloadFileName(MimeEntity entity)
    {
        var fileName = entity is MimePart mimePart && !string.IsNullOrEmpty(mimePart.FileName)
            ? mimePart.FileName
            : !string.IsNullOrEmpty(entity.ContentDisposition?.FileName)
                ? entity.ContentDisposition.FileName
                : !string.IsNullOrEmpty(entity.ContentType.Name)
                    ? entity.ContentType.Name
                    : null;

        if (entity is MessagePart)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "message.eml";

            // Embedded messages always get an extension: "Invoice" becomes "Invoice.eml" and
            // "Invoice.msg" is kept as is.
            return Path.GetExtension(fileName) is { Length: > 0 } ? fileName : $"{fileName}.eml";
        }

        // Plain parts with no usable name are all called "attachment".
        return string.IsNullOrWhiteSpace(fileName) ? "attachment" : fileName;
    }

    /// <summary>
    /// An attached message is serialized raw, with its headers, while a MIME part is decoded from
    /// its transfer encoding. Any other type returns null so callers skip it. The whole content is
    /// buffered in memory.
    /// </summary>
    private async Task<byte[]?> GetAttachmentContentAsync(MimeEntity attachment, CancellationToken cancellationToken = default)
    {
        await using var memoryStream = new MemoryStream();

        switch (attachment)
        {
            case MessagePart messagePart:
                await messagePart.Message.WriteToAsync(memoryStream, cancellationToken);
                return memoryStream.ToArray();

            case MimePart mimePart:
                await mimePart.Content.DecodeToAsync(memoryStream, cancellationToken);
                return memoryStream.ToArray();

            default:
                return null;
        }
    }

    private MessageIndex Parse(MimeMessage message, string urlPath, long createdAt, Guid storageId, string itemId, IReadOnlyList<string> acl)
    {
        static List<EmailAddress> GetAddresses(InternetAddressList addresses)
        {
            // Mailboxes with a blank address are left out, so a display name alone never becomes
            // an entry.
            return addresses.Mailboxes
                .Where(mailbox => !string.IsNullOrWhiteSpace(mailbox.Address))
                .Select(mailbox => new EmailAddress(mailbox.Address ?? string.Empty, mailbox.Name))
                .ToList();
        }

        var plainTextBody = message.GetTextBody(TextFormat.Plain);
        var htmlBody = message.GetTextBody(TextFormat.Html);
        // Text/plain is preferred; an HTML-only message gets its text from NUglify's HtmlToText,
        // and a message with neither gets an empty string.
        var plainText = !string.IsNullOrEmpty(plainTextBody)
            ? plainTextBody
            : !string.IsNullOrEmpty(htmlBody)
                ? Uglify.HtmlToText(htmlBody).ToString()
                : string.Empty;

        var recipients = message.GetRecipients();
        var sender = message.From.Mailboxes.FirstOrDefault();

        return new MessageIndex(urlPath, storageId, itemId, acl)
        {
            MessageBody = plainText ?? string.Empty,
            MessageHtmlBody = htmlBody ?? string.Empty,
            MessageRecipients = recipients.Select(x => x.Address ?? string.Empty).ToList(),
            MessageRecipientsNames = recipients.Select(x => x.Name ?? string.Empty).ToList(),
            MessageSender = sender?.Address ?? string.Empty,
            MessageSenderName = sender?.Name ?? string.Empty,
            ToRecipients = GetAddresses(message.To),
            CcRecipients = GetAddresses(message.Cc),
            BccRecipients = GetAddresses(message.Bcc),
            MessageSentOn = message.Date.Ticks,
            MessageSubject = GetSubjectOrDefault(message.Subject),
            MessageAttachments = message.Attachments
                .Where(x => x.IsAttachment)
                .Select(x => x.GetAttachmentFileName())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList(),
            MessageAttachmentsCount = EnumerateDownloadableParts(message.Body).Count(),
            MessageCreatedAt = createdAt,
            MessageConversationId = message.GetConversationHeader(),
            MessageId = message.MessageId ?? string.Empty,
            InReplyToIds = string.IsNullOrWhiteSpace(message.InReplyTo) ? [] : [message.InReplyTo],
            ReferenceIds = message.References.ToList()
        };
    }
}
