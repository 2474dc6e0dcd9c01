/*
 * Reads Outlook .msg files with MsgReader, from a local path or a caller's stream, and turns them
 * into search index entries, attachment payloads, reply drafts and HTML bodies with inline images
 * embedded as data URIs. Most overrides open a Message and hand it to a private overload that does
 * the work. Stream overloads rewind first and open the Message with leaveStreamOpen, so the caller
 * still owns the stream. Attachments are either plain Attachment objects or nested Message
 * objects, and nested messages are re-serialized with Save into memory to get their bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.Signatures;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using MsgReader.Outlook;
using NUglify;
using Attachment = MsgReader.Outlook.Storage.Attachment;
using EmailAddress = ixvoTra.Sync.Domain.Indexing.EmailAddress;
using Exception = System.Exception;
using Message = MsgReader.Outlook.Storage.Message;

namespace ixvoTra.Sync.Application.Indexing.FileParsers;

public class MsgMessageParser(
	ISignatureService signatureService,
	ICloudStorageProviderContext cloudStorageProviderContext)
	: BaseMessageParser
{
	private readonly ISignatureService _signatureService = signatureService;
	private readonly ICloudStorageProviderContext _cloudStorageProviderContext = cloudStorageProviderContext;

	protected override Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(
		Regex regex,
		string filePath,
		string htmlBody)
	{
		// The private overload does all its work before returning an already completed task, so
		// the Message can be disposed as soon as this method returns.
		using var msgMessage = new Message(filePath, FileAccess.Read);

		return GetHtmlBodyWithEmbeddedAttachmentsImpl(msgMessage, regex, htmlBody);
	}

	protected override async Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(
		Regex regex,
		StorageDto storage,
		string filePath,
		string htmlBody,
		string? integrationToken = default)
	{
		// Unlike the other stream overloads, this method owns the fetched stream and disposes it
		// in the finally block.
		var stream = await _cloudStorageProviderContext.GetContent(filePath, storage.Id, storage.Type, storage.ServiceEndpoint, integrationToken);

		try
		{
			// Content that cannot be fetched yields the HTML body given rather than an exception.
			if (stream == null)
				return htmlBody;

			stream.Seek(0, SeekOrigin.Begin);

			// leaveStreamOpen is set so that closing the stream is left to the finally block,
			// which also runs on the early null return.
			using var msgMessage = new Message(stream, FileAccess.Read, leaveStreamOpen: true);
			return await GetHtmlBodyWithEmbeddedAttachmentsImpl(msgMessage, regex, htmlBody);
		}
		finally
		{
			if (stream != null)
				await stream.DisposeAsync();
		}
	}

	/// <summary>
	/// The private Parse takes storageId before createdAt, so the arguments are reordered here.
	/// </summary>
	public override MessageIndex Parse(
		string filePath,
		long createdAt,
		Guid storageId,
		string itemId,
		IReadOnlyList<string> acl,
		CancellationToken cancellationToken = default)
	{
		using var msg = new Message(filePath, FileAccess.Read);

		return Parse(msg, filePath, storageId, createdAt, itemId, acl);
	}

	public override MessageIndex Parse(
		Stream stream,
		string urlPath,
		long createdAt,
		Guid storageId,
		string itemId,
		IReadOnlyList<string> acl,
		CancellationToken cancellationToken = default)
	{
		// Rewinding lets MsgReader read from the start even if the caller has already consumed
		// part of the stream.
		stream.Seek(0, SeekOrigin.Begin);

		using var msg = new Message(stream, FileAccess.Read, leaveStreamOpen: true);

		return Parse(msg, urlPath, storageId, createdAt, itemId, acl);
	}

	public override Task<FileContentDto?> GetAttachmentAsync(
		string filePath,
		string fileName,
		CancellationToken cancellationToken = default)
	{
		using var msg = new Message(filePath, FileAccess.Read);

		return GetAttachmentAsync(msg, fileName);
	}

	public override Task<FileContentDto?> GetAttachmentAsync(
		Stream stream,
		string fileName,
		CancellationToken cancellationToken = default)
	{
		stream.Seek(0, SeekOrigin.Begin);

		using var msg = new Message(stream, FileAccess.Read, leaveStreamOpen: true);

		return GetAttachmentAsync(msg, fileName);
	}

	public override Task<List<FileContentDto>> GetAttachmentsAsync(
		string filePath,
		CancellationToken cancellationToken = default)
	{
		using var msg = new Message(filePath, FileAccess.Read);

		return GetAttachmentsAsync(msg, cancellationToken);
	}

	public override Task<List<FileContentDto>> GetAttachmentsAsync(
		Stream stream,
		CancellationToken cancellationToken = default)
	{
		stream.Seek(0, SeekOrigin.Begin);

		using var msg = new Message(stream, FileAccess.Read, leaveStreamOpen: true);

		return GetAttachmentsAsync(msg, cancellationToken);
	}

	/// <summary>
	/// With a fileName, this yields only the first attachment or nested message whose name matches
	/// it case-insensitively, and then stops. Without one, it yields every such item. Each yielded
	/// item is disposed once the consumer moves past it, so the consumer must copy the data before
	/// advancing.
	/// </summary>
	public override async IAsyncEnumerable<ParsedMessageAttachment> ReadAttachmentsAsync(
		Stream source,
		string? fileName,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		source.Position = 0;

		// leaveStreamOpen is true, so the caller's stream stays open after the Message is disposed.
		using var msg = new Message(source, FileAccess.Read, leaveStreamOpen: true);

		foreach (var messageAttachment in msg.Attachments)
		{
			cancellationToken.ThrowIfCancellationRequested();

			switch (messageAttachment)
			{
				case Attachment attachment:
				{
					if (fileName != null && !attachment.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
						continue;

					// A requested fileName wins, then the attachment's own name, then the literal
					// "attachment".
					var name = fileName ?? (!string.IsNullOrWhiteSpace(attachment.FileName) ? attachment.FileName : "attachment");

					await using (var parsedAttachment = new ParsedMessageAttachment(name, new MemoryStream(attachment.Data, writable: false)))
					{
						yield return parsedAttachment;
					}

					break;
				}
				case Message message:
				{
					if (fileName != null && !message.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
						continue;

					// For example, a blank name becomes "message.msg", "Report" becomes
					// "Report.msg", and "Report.msg" is kept unchanged.
					string name = fileName ??
						(string.IsNullOrWhiteSpace(message.FileName)
							? "message.msg"
							: string.IsNullOrWhiteSpace(Path.GetExtension(message.FileName))
								? $"{message.FileName}.msg"
								: message.FileName);

					var content = new MemoryStream();

					// A failure from Save, or a cancellation after it, is held here so the buffer
					// can be disposed before the original exception is rethrown with its stack
					// trace intact.
					Exception? exception = null;

					try
					{
						message.Save(content);

						cancellationToken.ThrowIfCancellationRequested();

						content.Position = 0;
					}
					catch (Exception e)
					{
						exception = e;
					}

					if (exception != null)
					{
						await content.DisposeAsync();

						ExceptionDispatchInfo.Capture(exception).Throw();
					}

					await using (var attachmentHolder = new ParsedMessageAttachment(name, content))
					{
						yield return attachmentHolder;
					}

					break;
				}
				// Items that are neither an Attachment nor a Message are skipped.
				default:
					continue;
			}

			// Only reached after a match has been yielded, so a named lookup returns at most one
			// item.
			if (fileName != null)
				break;
		}
	}

	public override async Task<DraftMessageCreateRequest> CreateDraftMessage(
		string fullPath,
		RespondType respondType,
		SignatureBuilderOptions options,
		CancellationToken cancellationToken = default)
	{
		// The Message is disposed only after the awaited draft is built, because the attachment
		// callback passed further down reads from it.
		var msg = new Message(fullPath, FileAccess.Read);

		try
		{
			return await CreateDraftMessage(msg, respondType, options, cancellationToken);
		}
		finally
		{
			msg?.Dispose();
		}
	}

	public override async Task<DraftMessageCreateRequest> CreateDraftMessage(
		Stream stream,
		RespondType respondType,
		SignatureBuilderOptions options,
		CancellationToken cancellationToken = default)
	{
		var msg = new Message(stream, FileAccess.Read, leaveStreamOpen: true);

		try
		{
			return await CreateDraftMessage(msg, respondType, options, cancellationToken);
		}
		finally
		{
			msg?.Dispose();
		}
	}

	/// <summary>
	/// The regex must define a named group "cid". A match whose cid equals an attachment's
	/// ContentId, compared case-insensitively, is replaced by the text src=data:mime;base64,bytes.
	/// Matches with no such attachment are left as they are. For example, if the match's cid is
	/// image001.png and an attachment has that ContentId and the file name image001.png, the whole
	/// match becomes src=data:image/png;base64,....
	/// </summary>
	private Task<string> GetHtmlBodyWithEmbeddedAttachmentsImpl(
		Message msgMessage,
		Regex regex,
		string htmlBody)
	{
		// The query is lazy, so the attachment list is scanned again for every regex match.
		var attachments = msgMessage.Attachments
			.OfType<Attachment>();

		var result = regex.Replace(htmlBody, (match) =>
			{
				var cid = match.Groups["cid"].Value;
				var attachment = attachments.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.ContentId) && p.ContentId.Equals(cid, StringComparison.OrdinalIgnoreCase));

				if (attachment is null)
					return match.Value;

				var mimeType = GetMimeType(attachment.FileName);
				var content = Convert.ToBase64String(attachment.Data);

				return $"src=data:{mimeType};base64,{content}";
			});

		return Task.FromResult(result);
	}

	private async Task<DraftMessageCreateRequest> CreateDraftMessage(
		Message msg,
		RespondType respondType,
		SignatureBuilderOptions options,
		 CancellationToken cancellationToken = default)
	{
		// Every recipient becomes a To entry, whatever its type.
		var toRecipients = msg.Recipients
			.Select(x => new ToRecipientDto
			{
				EmailAddress = new EmailAddressDto(x.DisplayName, x.Email)
			})
			.ToList();

		var htmlBodyWithSignature = _signatureService.WrapSignatureToBodyMsg(msg, toRecipients, options);

		// The sender's email is assumed to be present.
		var senderEmail = msg.Sender.Email!;

		// Attachments are passed as a delegate, so their bytes are gathered only when the callback
		// is invoked.
		return await CreateDraftMessage(msg.Subject, senderEmail, toRecipients, respondType, htmlBodyWithSignature, ()=>GetVisibleAttachments(msg.Attachments, cancellationToken));
	}

	/// <summary>
	/// Takes the visible attachments from the message and... well attaches them to the draft message! 
	/// </summary>
	private Task<List<AttachmentDto>> GetVisibleAttachments(
		List<object> messageAttachments,
		CancellationToken cancellationToken)
	{
		// Hidden attachments are skipped, but inline ones are kept, unlike in the index names
		// list. Nested messages are always included, with a generic binary MIME type.
		var result = new List<AttachmentDto>();

		foreach (var messageAttachment in messageAttachments)
		{
			cancellationToken.ThrowIfCancellationRequested();

			switch (messageAttachment)
			{
				case Attachment attachment:
					{
						if (attachment.Hidden)
							continue;

						result.Add(new AttachmentDto(attachment.FileName, attachment.Data, attachment.MimeType));

						continue;
					}
				case Message message:
					{
						using var messageMemoryStream = new MemoryStream();
						message.Save(messageMemoryStream);

						result.Add(new AttachmentDto(message.FileName, messageMemoryStream.ToArray(), "application/octet-stream"));

						continue;
					}

			}
		}

		return Task.FromResult(result);
	}

	/// <summary>
	/// Returns the first item whose name matches case-insensitively, labelled with the requested
	/// name rather than the stored one. Returns null when nothing matches.
	/// </summary>
	private Task<FileContentDto?> GetAttachmentAsync(Message msg, string fileName)
	{
		foreach (var messageAttachment in msg.Attachments)
		{
			switch (messageAttachment)
			{
				case Attachment attachment when attachment.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase):
					{
						return Task.FromResult<FileContentDto?>(new FileContentDto(fileName, attachment.Data));
					}
				case Message message when message.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase):
					{
						using var messageMemoryStream = new MemoryStream();
						message.Save(messageMemoryStream);

						return Task.FromResult<FileContentDto?>(new FileContentDto(fileName, messageMemoryStream.ToArray()));
					}
			}
		}

		return Task.FromResult<FileContentDto?>(default); 
	}

	/// <summary>
	/// Hidden and inline attachments are included here too. Blank names fall back to "attachment",
	/// and nested messages use the same ".msg" naming as ReadAttachmentsAsync.
	/// </summary>
	private static Task<List<FileContentDto>> GetAttachmentsAsync(Message msg, CancellationToken cancellationToken)
	{
		List<FileContentDto> result = [];

		foreach (var messageAttachment in msg.Attachments)
		{
			cancellationToken.ThrowIfCancellationRequested();

			switch (messageAttachment)
			{
				case Attachment attachment:
				{
					var name = string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment" : attachment.FileName;
					result.Add(new FileContentDto(name, attachment.Data));

					break;
				}
				case Message message:
				{
					using var messageMemoryStream = new MemoryStream();
					message.Save(messageMemoryStream);

					var name = string.IsNullOrWhiteSpace(message.FileName)
						? "message.msg"
						: string.IsNullOrWhiteSpace(Path.GetExtension(message.FileName))
							? $"{message.FileName}.msg"
							: message.FileName;

					result.Add(new FileContentDto(name, messageMemoryStream.ToArray()));

					break;
				}
			}
		}

		return Task.FromResult(result);
	}

	private MessageIndex Parse(
		Message msg,
		string path,
		Guid storageId,
		long createdAt,
		string itemId,
		IReadOnlyList<string> acl)
	{
		// Only non-hidden, non-inline attachments and nested messages are named here. The
		// attachment count below includes hidden non-inline ones, so the count can be larger than
		// the number of names.
		var attachments = GetNamesVisibleAttachments(msg.Attachments);

		var msgHeaders = msg.Headers;

		// Plain text is preferred. If there is none, the HTML body is converted to text with
		// NUglify, and if both are empty the body is empty.
		var messageBody = string.IsNullOrEmpty(msg.BodyText)
			? string.IsNullOrEmpty(msg.BodyHtml)
				? string.Empty
				: Uglify.HtmlToText(msg.BodyHtml).ToString()
			: msg.BodyText;

		// MessageRecipients and MessageRecipientsNames keep every recipient in order. The To, Cc
		// and Bcc lists drop recipients with a blank email, and To takes every type other than Cc
		// and Bcc. A missing sent date falls back to the current local time in ticks. Missing
		// headers yield empty reply and reference lists.
		var messageIndex = new MessageIndex(path, storageId, itemId, acl)
		{
			MessageBody = messageBody ?? string.Empty,
			MessageHtmlBody = msg.BodyHtml ?? string.Empty,
			MessageSender = msg.Sender.Email ?? string.Empty,
			MessageSenderName = msg.Sender.DisplayName ?? string.Empty,
			MessageSubject = GetSubjectOrDefault(msg.Subject),
			MessageRecipients = msg.Recipients
				.Select(recipient => recipient.Email)
				.ToList(),
			MessageRecipientsNames = msg.Recipients
				.Select(x => x.DisplayName)
				.ToList(),
			ToRecipients =msg.Recipients
				.Where(x => x.Type is not (RecipientType.Cc or RecipientType.Bcc ) && !string.IsNullOrWhiteSpace(x.Email))
				.Select(x =>new Domain.Indexing.EmailAddress(x.Email ?? string.Empty, x.DisplayName))
				.ToList(),
			CcRecipients= msg.Recipients
				.Where(x => x.Type is RecipientType.Cc
					       && !string.IsNullOrWhiteSpace(x.Email))
				.Select(x =>new Domain.Indexing.EmailAddress(x.Email ?? string.Empty, x.DisplayName))
				.ToList(),
			BccRecipients= msg.Recipients
				.Where(x => x.Type is RecipientType.Bcc
					       && !string.IsNullOrWhiteSpace(x.Email))
				.Select(x => new Domain.Indexing.EmailAddress(x.Email ?? string.Empty, x.DisplayName))
				.ToList(),
			MessageSentOn = msg.SentOn?.DateTime.Ticks ?? DateTime.Now.Ticks,
			MessageAttachments = attachments,
			MessageAttachmentsCount = msg.Attachments.Count(x =>
				x is Attachment { IsInline: false } or Message),
			MessageCreatedAt = createdAt ,
			MessageConversationId = msg.ConversationId,
			InReplyToIds = msgHeaders?.InReplyTo?.ToList() ?? new List<string>(),
			ReferenceIds = msgHeaders?.References?.ToList() ?? new List<string>(),
		};

		return messageIndex;
	}

	/// <summary>
	/// Hidden and inline attachments are excluded. Nested messages are always listed by their file
	/// name.
	/// </summary>
	private static List<string> GetNamesVisibleAttachments(
		List<object> msgAttachments)
	{
		List<string> attachments = [];

		foreach (var messageAttachment in msgAttachments)
		{
			switch (messageAttachment)
			{
				case Attachment attachment:
					{
						if (attachment.Hidden)
							continue;

						if (attachment.IsInline)
							continue;

						attachments.Add(attachment.FileName);

						continue;
					}
				case Message message:
					{
						attachments.Add(message.FileName);

						continue;
					}
			}
		}

		return attachments;
	}

	private static string GetMimeType(string fileName)
	{
		// The extension is lowercased before the lookup, so "Logo.PNG" gives ".png" and then
		// "image/png". Any extension not listed maps to application/octet-stream.
		var ext = Path.GetExtension(fileName).ToLower();

		return ext switch
		{
			".jpg" or ".jpeg" => "image/jpeg",
			".png" => "image/png",
			".gif" => "image/gif",
			".bmp" => "image/bmp",
			".svg" => "image/svg+xml",
			".webp" => "image/webp",
			".ico" => "image/x-icon",
			_ => "application/octet-stream"
		};
	}
}
