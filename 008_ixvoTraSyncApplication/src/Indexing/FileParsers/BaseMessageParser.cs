/*
 * Defines the shared contract for message-file parsers and the logic for turning a parsed message
 * into a reply or forward draft. Subclasses supply the parsing of a path or stream into a
 * MessageIndex, attachment extraction and the inlining of embedded images. This class decides
 * whether inlining runs, based on a cid regex. A subclass that has read a message's subject,
 * sender, recipients and body can pass them to the protected CreateDraftMessage, which builds the
 * request and then calls CreateDraftRequest to add the sender as a recipient.
 */
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Application.Hubs.Models;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ixvoTra.Sync.Application.Signatures;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Domain.HttpClients.Models;
using System.IO;

namespace ixvoTra.Sync.Application.Indexing.FileParsers;

public abstract partial class BaseMessageParser : IFileParser<MessageIndex>
{
    public abstract MessageIndex Parse(
        string filePath,
        long createdAt,
        Guid storageId,
        string itemId,
        IReadOnlyList<string> acl,
        CancellationToken cancellationToken = default);

    public abstract MessageIndex Parse(
        Stream stream,
        string urlPath,
        long createdAt,
        Guid storageId,
        string itemId,
        IReadOnlyList<string> acl,
        CancellationToken cancellationToken = default);

    public abstract Task<FileContentDto> GetAttachmentAsync(
        string filePath,
        string fileName,
        CancellationToken cancellationToken = default);

    public abstract Task<FileContentDto> GetAttachmentAsync(
        Stream stream,
        string fileName,
        CancellationToken cancellationToken = default);

    public abstract Task<List<FileContentDto>> GetAttachmentsAsync(
        string filePath,
        CancellationToken cancellationToken = default);

    public abstract Task<List<FileContentDto>> GetAttachmentsAsync(
        Stream stream,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike GetAttachmentsAsync, which returns a whole list, this yields the attachments one at a
    /// time as an async stream.
    /// </summary>
    public abstract IAsyncEnumerable<ParsedMessageAttachment> ReadAttachmentsAsync(
        Stream source,
        string fileName,
        CancellationToken cancellationToken = default);

    public abstract Task<DraftMessageCreateRequest> CreateDraftMessage(
        string path,
        RespondType respondType,
        SignatureBuilderOptions options,
        CancellationToken cancellationToken = default);

    public abstract Task<DraftMessageCreateRequest> CreateDraftMessage(
        Stream stream,
        RespondType respondType,
        SignatureBuilderOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These overloads are reached only through the public wrappers, and only after the given regex
    /// has matched the body, so they can use the same regex to locate each cid reference.
    /// </summary>
    protected abstract Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(
        Regex regex, string filePath, string htmlBody);

    protected abstract Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(
        Regex regex, StorageDto storage, string filePath, string htmlBody, string integrationToken = null);

    /// <summary>
    /// If the body has no src="cid:..." reference, the subclass is skipped and the body comes back
    /// unchanged in a completed task. For example, a body whose only image is an https link is
    /// returned as is. A null body makes Regex.IsMatch throw ArgumentNullException.
    /// </summary>
    public virtual Task<string> GetHtmlBodyWithEmbeddedAttachments(
        string filePath, string htmlBody)
    {
        var regex = GetEmbeddedAttachmentRegex();
        if (regex.IsMatch(htmlBody))
        {
            return GetHtmlBodyWithEmbeddedAttachmentsImpl(regex, filePath, htmlBody);
        }

        return Task.FromResult(htmlBody);
    }

    /// <summary>
    /// This applies the same gate as the path-only overload, and passes the storage, path and
    /// optional integration token through to the subclass.
    /// </summary>
    public virtual Task<string> GetHtmlBodyWithEmbeddedAttachments(
        StorageDto storage, string filePath, string htmlBody, string integrationToken = null)
    {
        var regex = GetEmbeddedAttachmentRegex();
        if (regex.IsMatch(htmlBody))
        {
            return GetHtmlBodyWithEmbeddedAttachmentsImpl(regex, storage, filePath, htmlBody, integrationToken);
        }

        return Task.FromResult(htmlBody);
    }

    protected static string GetSubjectOrDefault(string subject)
    {
        // A whitespace-only subject is kept as is; only null or empty becomes the placeholder.
        return string.IsNullOrEmpty(subject) ? "(No subject)" : subject;
    }

    protected async Task<DraftMessageCreateRequest> CreateDraftMessage(
        string subject,
        string sender,
        List<ToRecipientDto> toRecipients,
        RespondType respondType,
        string content,
        Func<Task<List<AttachmentDto>>> getAttachments)
    {
        // Reply and ReplyAll count as reply types. Only ReplyAll also keeps the original To list;
        // Forward and any other value count as non-reply.
        var isReplyType = respondType == RespondType.Reply || respondType == RespondType.ReplyAll;
        var isReplyAll = respondType == RespondType.ReplyAll;

        var request = new DraftMessageCreateRequest
        {
            Subject = AddPrefixToSubject(subject, respondType),
            Body = new BodyDto(content, BodyContentType.Html),
            ToRecipients = isReplyAll ? toRecipients : [],
        };

        // The getAttachments delegate runs only for non-reply drafts, so replies never load
        // attachments and get an empty list.
        var attachmentsDto = !isReplyType
            ? await getAttachments()
            : [];

        return CreateDraftRequest(request, attachmentsDto, sender, isReplyType);
    }

    private DraftMessageCreateRequest CreateDraftRequest(
        DraftMessageCreateRequest request,
        List<AttachmentDto> attachmentsDto,
        string sender,
        bool isReplyType)
    {
        // Existing addresses are matched ignoring case and skipping blanks, so a sender that
        // differs from a listed recipient only in letter case is not added twice.
        var existingRecipients = request.ToRecipients
            .Select(x => x.EmailAddress.Address)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only reply types receive the sender as a recipient, with a null display name. A Reply
        // therefore ends up addressed to the sender alone, while a Forward keeps an empty list.
        if (isReplyType &&
            !string.IsNullOrWhiteSpace(sender) &&
            !existingRecipients.Contains(sender))
        {
            request.ToRecipients.Add(new ToRecipientDto
            {
                EmailAddress = new EmailAddressDto(null, sender),
            });
        }

        // Attachments are assigned only when at least one exists; otherwise the property keeps
        // whatever value the request was created with.
        if (attachmentsDto.Count > 0)
        {
            request.Attachments = attachmentsDto;
        }

        return request;
    }

    /// <summary>
    /// "Budget" becomes "RE: Budget" for a reply, while "re:Budget" stays unchanged because the
    /// prefix check ignores case. Forward works the same way with "&gt;&gt;: ". A null subject
    /// would throw in IsMatch for these types.
    /// </summary>
    private string AddPrefixToSubject(string subject, RespondType respondType)
    {
        return respondType switch
        {
            RespondType.Reply or RespondType.ReplyAll =>
                ReplySubjectPrefixRegex().IsMatch(subject) ? subject : $"RE: {subject}",
            RespondType.Forward =>
                ForwardSubjectPrefixRegex().IsMatch(subject) ? subject : $">>: {subject}",
            _ => subject
        };
    }

    /// <summary>
    /// Captures the value inside a double-quoted src="cid:..." attribute into the group "cid". For
    /// example, src="cid:img1" yields img1. A single-quoted src does not match.
    /// </summary>
    [GeneratedRegex(@"src=""cid:(?<cid>[^""]+)""", RegexOptions.IgnoreCase, "ru-RU")]
    private static partial Regex GetEmbeddedAttachmentRegex();

    /// <summary>
    /// The prefix is anchored at the start, so "RE:" found later in the subject does not count as a
    /// prefix.
    /// </summary>
    [GeneratedRegex(@"^RE:\s*", RegexOptions.IgnoreCase, "en-EN")]
    private static partial Regex ReplySubjectPrefixRegex();

    [GeneratedRegex(@"^>>:\s*", RegexOptions.IgnoreCase, "en-EN")]
    private static partial Regex ForwardSubjectPrefixRegex();
}
