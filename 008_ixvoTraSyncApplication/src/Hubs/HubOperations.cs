/*
 * Names of hub operations, kept as constants so every use compares the same string. Each value is
 * its constant name without the Operation suffix. Because they are const, the strings are compiled
 * into each use site. Because the class is internal, they can only be used inside this assembly.
 */
namespace ixvoTra.Sync.Application.Hubs;

internal static class HubOperations
{
    public const string GetFoldersOperation = "GetFolders";

    public const string UploadedMessagesFSOperation = "UploadedMessagesFS";

    public const string UploadedAttachmentsOperation = "UploadedAttachments";

    public const string OpenFolderOperation = "OpenFolder";

    public const string SearchDestinationsOperation = "SearchDestinations";

    public const string SearchMessagesOperation = "SearchMessages";

    public const string GetMessageOperation = "GetMessage";

    public const string GetAttachmentFileOperation = "GetAttachmentFile";

    /// <summary>
    /// These four attachment operations sit together: prepare, list, fetch a chunk and release.
    /// </summary>
    public const string PrepareMessageAttachmentOperation = "PrepareMessageAttachment";

    public const string GetMessageAttachmentsOperation = "GetMessageAttachments";

    public const string GetMessageAttachmentChunkOperation = "GetMessageAttachmentChunk";

    public const string ReleaseMessageAttachmentsOperation = "ReleaseMessageAttachments";

    public const string CreateDraftMessageOperation = "CreateDraftMessage";

    public const string DownloadMessageContentOperation = "DownloadMessageContent";

    public const string GetMessageForPrintOperation = "GetMessageForPrint";

    public const string HandleStorageSubscriptionEventsOperation = "HandleStorageSubscriptionEvents";

    public const string RefreshStoragesOperation = "RefreshStorages";

    public const string GetMessageDownloadUrlOperation = "GetMessageDownloadUrl";

    public const string SyncHeartbeatOperation = "SyncHeartbeat";

    public const string OnIntegrationLockedOperation = "OnIntegrationLocked";

    public const string GetWindowsUserSidOperation = "GetWindowsUserSid";

    /// <summary>
    /// Events can be requested whole or one page at a time, under two separate names.
    /// </summary>
    public const string GetSyncMessageEventsOperation = "GetSyncMessageEvents";

    public const string GetSyncMessageEventsPageOperation = "GetSyncMessageEventsPage";

    public const string GetStatisticsForEventsOperation = "GetStatisticsForEvents";

    public const string DownloadLogOperation = "DownloadLog";

    public const string GetLogFileNameOperation = "GetLogFileName";

    public const string ReindexPathOperation = "ReindexPath";

    public const string GetStorageScanningStateOperation = "GetStorageScanningState";

    /// <summary>
    /// These scan notifications sit beside GetStorageScanningState, which asks for the current
    /// state.
    /// </summary>
    public const string OnStorageScanStartedOperation = "OnStorageScanStarted";

    public const string OnStorageScanStoppedOperation = "OnStorageScanStopped";
}
