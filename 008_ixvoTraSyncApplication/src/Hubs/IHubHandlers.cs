using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Hubs;
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Application.Hubs;

/// <summary>
/// Operations exposed to the ixvoTra WebUI agent hub.
/// </summary>
public interface IHubHandlers
{
    /// <summary>
    /// Answers the hub's folder query; the hub wrapper carries the query payload the server relays.
    /// </summary>
    GetFoldersResultModel GetFolders(HubQuery<GetFolderQueryDto> hubQuery);

    // Outlook Plugin-triggered events.
    void UploadedMessages();

    /// <summary>
    /// Raised by the Outlook plugin after attachments are uploaded, as UploadedMessages is for
    /// messages.
    /// </summary>
    void UploadedAttachments();

    void OpenFolder(string path);

    /// <summary>
    /// Searches candidate destinations for filing; results come back as a read-only list.
    /// </summary>
    Task<IReadOnlyList<SearchResultDto>> SearchDestinations(HubQuery<SearchResultQuery> query);

    Task<SearchMessageResponse> SearchMessages(HubQuery<SearchMessagesQueryDto> query);

    MessageDto GetMessage(MessageBaseQuery query);

    /// <summary>
    /// Returns one attachment's whole content in a single reply; see GetMessageAttachments for the
    /// chunked path.
    /// </summary>
    Task<FileContentDto> GetAttachmentFile(MessageAttachmentQuery query);

    /// <summary>
    /// Preferred way to pull a message's attachments from the agent: stages
    /// them and returns the transfer summary. The staged transfer stays alive
    /// until the consumer calls <see cref="ReleaseMessageAttachments"/>;
    /// its content is read via <see cref="GetMessageAttachmentChunk"/>.
    /// </summary>
    Task<SyncResultDto<MessageAttachmentsTransferDto>> GetMessageAttachments(MessageBaseQuery query);

    /// <summary>
    /// Stages one attachment at a time. Prefer
    /// <see cref="GetMessageAttachments"/> when the full set is needed.
    /// </summary>
    Task<SyncResultDto<MessageAttachmentsTransferDto>> PrepareMessageAttachment(MessageAttachmentQuery query);

    /// <summary>
    /// Reads one chunk from a staged transfer.
    /// </summary>
    SyncResultDto<byte[]> GetMessageAttachmentChunk(MessageAttachmentChunkQuery query);

    /// <summary>
    /// Drops a staged transfer.
    /// </summary>
    void ReleaseMessageAttachments(Guid transferId);

    /// <summary>
    /// Builds a reply, reply-all or forward draft for a stored message.
    /// </summary>
    Task<DraftMessageCreateResponse> CreateDraftMessage(CreateDraftMessageQuery query);

    /// <summary>
    /// Returns the raw message file content in one reply.
    /// </summary>
    Task<FileContentDto> DownloadMessageContent(MessageBaseQuery query);

    /// <summary>
    /// Returns the log file name written by Serilog.
    /// </summary>
    string GetLogFileName();

    /// <summary>
    /// Returns the Serilog log file named by GetLogFileName as file content.
    /// </summary>
    Task<FileContentDto> DownloadLog();

    /// <summary>
    /// Returns a URL the hosting application (e.g. the Outlook plugin) can open
    /// in a browser to obtain the raw message file directly from the cloud
    /// provider.
    /// </summary>
    Task<FileInfoDto> GetMessageDownloadUrl(MessageBaseQuery query);

    /// <summary>
    /// Returns the message shaped for printing, distinct from GetMessage.
    /// </summary>
    Task<MessageDto> GetMessageForPrint(MessageBaseQuery query);

    /// <summary>
    /// Receives bulk subscription events from the server, fanning them out to
    /// storages subscribed on the agent.
    /// </summary>
    void HandleStorageSubscriptionEvents(List<StorageSubscriptionEventDto> events);

    /// <summary>
    /// Invalidates the in-memory storage cache and kicks off a
    /// refresh against the server.
    /// </summary>
    Task RefreshStorages();

    /// <summary>
    /// Receives server broadcast when another host has acquired the
    /// integration lock.
    /// </summary>
    Task OnIntegrationLocked(IntegrationLockedEvent integrationLockedEvent);

    /// <summary>
    /// Resolves the Windows SID for a given username.
    /// </summary>
    Task<SyncResultDto<WindowsUserSidDto>> GetWindowsUserSid(WindowsUserSidQuery query);

    /// <summary>
    /// Reindexes one path of a storage outside the scheduled scans.
    /// </summary>
    Task<ReindexPathResult> ReindexPath(ReindexPathRequest request);

    /// <summary>
    /// Returns true if the specified storage is currently being scanned
    /// </summary>
    Task<bool> GetStorageScanningState(Guid storageId);
}
