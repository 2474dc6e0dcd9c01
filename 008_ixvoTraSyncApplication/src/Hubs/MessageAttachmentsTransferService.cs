using ixvoTra.Sync.Application.Attachments;
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ixvoTra.Sync.Application.Hubs;

/// <summary>
/// Stages a message's attachments as files in the temporary directory, one folder a transfer, so
/// the server can fetch them chunk by chunk. The limits of AttachmentTransferOptions are checked
/// while staging; a broken limit throws AttachmentTransferException with its error code. A transfer
/// that is not read for IdleTimeout, or lives longer than MaximumLifetime, is deleted; reading it
/// afterwards throws InvalidOperationException.
/// </summary>
public sealed class MessageAttachmentsTransferService : IMessageAttachmentsTransferService, IHostedService, IDisposable
{
    /// <summary>
    /// Small enough that a chunk, Base64 in a JSON hub message, stays within SignalR's default 32 KB
    /// message size.
    /// </summary>
    public const int ChunkSize = 16 * 1024;

    /// <summary>
    /// These strings reach callers through AttachmentTransferException, so changing one changes
    /// what they receive.
    /// </summary>
    public const string TooManyTransfersErrorCode = "Sync:Client:AttachmentTransferLimitReached";
    public const string MessageTooLargeErrorCode = "Sync:Client:MessageTooLarge";
    public const string TransferTooLargeErrorCode = "Sync:Client:AttachmentTransferTooLarge";
    public const string TemporaryStorageFullErrorCode = "Sync:Client:AttachmentTransferStorageFull";
    public const string TooManyAttachmentsErrorCode = "Sync:Client:TooManyAttachments";
    public const string FileNameTooLongErrorCode = "Sync:Client:AttachmentFileNameTooLong";
    public const string PreparationTimeoutErrorCode = "Sync:Client:AttachmentTransferTimeout";
    public const string ChunkNotFoundErrorCode = "Sync:Client:AttachmentChunkNotFound";

    private readonly AttachmentTransferOptions _options;
    private readonly ILogger<MessageAttachmentsTransferService> _logger;
    private readonly object _sync = new();
    private readonly Dictionary<Guid, Transfer> _transfers = new();
    private long _temporaryBytes;
    private Timer? _cleanupTimer;

    public MessageAttachmentsTransferService(
        IOptions<AttachmentTransferOptions> options,
        ILogger<MessageAttachmentsTransferService> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Bytes counts what Reserve accepted for this transfer; Delete zeroes it so the shared total
    /// is reduced only once.
    /// </summary>
    private sealed class Transfer(Guid id, string directory, DateTime createdAt)
    {
        public Guid Id { get; } = id;
        public string Directory { get; } = directory;
        public DateTime CreatedAt { get; } = createdAt;
        public DateTime LastAccessAt { get; set; } = createdAt;
        public bool IsReady { get; set; }
        public long Bytes { get; set; }
        public List<MessageAttachmentTransferItemDto> Attachments { get; } = [];
    }

    public MessageAttachmentsTransferDto Create(List<FileContentDto> attachments)
    {
        var transfer = BeginTransfer();

        try
        {
            foreach (var attachment in attachments)
            {
                // Reads the attachment's bytes in place without copying; writable: false keeps
                // them from being changed.
                using var content = new MemoryStream(attachment.ContentBytes, writable: false);
                StageAsync(transfer, attachment.FileName, content, CancellationToken.None).GetAwaiter().GetResult();
            }

            return Complete(transfer);
        }
        catch
        {
            // Frees the folder and the reserved bytes of the unfinished transfer; expiry never
            // does, as it skips transfers that are not ready.
            Release(transfer.Id);
            throw;
        }
    }

    public async Task<MessageAttachmentsTransferDto> CreateAsync(
        string messagePath,
        Func<CancellationToken, Task<Stream>> openSource,
        Func<Stream, CancellationToken, IAsyncEnumerable<ParsedMessageAttachment>> readAttachments)
    {
        var transfer = BeginTransfer();
        // A single budget covers opening the source, reading it and staging every attachment.
        using var timeout = new CancellationTokenSource(_options.PreparationTimeout);

        try
        {
            await using var source = await openSource(timeout.Token);

            // The MSG extension, in any case, gets its own size limit; any other extension, or
            // none, gets the EML limit.
            var maximumMessageBytes = ApplicationConstants.MSGMessageExtensions.Equals(
                Path.GetExtension(messagePath), StringComparison.OrdinalIgnoreCase)
                ? _options.MaximumMsgBytes
                : _options.MaximumEmlBytes;

            // Checked before anything is staged; Length throws NotSupportedException on a stream
            // that cannot seek, and that releases the transfer too.
            if (source.Length > maximumMessageBytes)
            {
                throw new AttachmentTransferException(MessageTooLargeErrorCode);
            }

            await foreach (var attachment in readAttachments(source, timeout.Token).WithCancellation(timeout.Token))
            {
                await StageAsync(transfer, attachment.FileName, attachment.Content, timeout.Token);
            }

            return Complete(transfer);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Only a cancellation caused by this timeout becomes the timeout code; any other
            // OperationCanceledException goes to the catch below and is rethrown unchanged.
            Release(transfer.Id);
            throw new AttachmentTransferException(PreparationTimeoutErrorCode);
        }
        catch
        {
            Release(transfer.Id);
            throw;
        }
    }

    public byte[] GetChunk(MessageAttachmentChunkQuery query)
    {
        lock (_sync)
        {
            // Expiry runs before the lookup, so a transfer past its limits fails here even if the
            // timer has not swept yet.
            RemoveExpiredTransfers();

            // A transfer still being staged cannot be read yet and reports the same error as an
            // unknown id.
            if (!_transfers.TryGetValue(query.TransferId, out var transfer) || !transfer.IsReady)
            {
                throw new InvalidOperationException($"Attachment transfer {query.TransferId} has expired or is unknown.");
            }

            if (query.AttachmentIndex < 0 || query.AttachmentIndex >= transfer.Attachments.Count)
            {
                throw new AttachmentTransferException(ChunkNotFoundErrorCode);
            }

            var attachment = transfer.Attachments[query.AttachmentIndex];
            if (query.ChunkIndex < 0 || query.ChunkIndex >= attachment.ChunkCount)
            {
                throw new AttachmentTransferException(ChunkNotFoundErrorCode);
            }

            // Each read restarts the idle clock; MaximumLifetime still counts from CreatedAt.
            transfer.LastAccessAt = DateTime.UtcNow;

            // Read under the lock, so a release or expiry cannot delete the file meanwhile.
            var offset = (long)query.ChunkIndex * ChunkSize;
            // For an attachment of 40,000 bytes, chunks 0 and 1 hold 16,384 bytes each and chunk 2
            // holds 7,232.
            var chunk = new byte[Math.Min(ChunkSize, attachment.Size - offset)];
            using var stream = new FileStream(GetAttachmentFilePath(transfer, attachment.Index), FileMode.Open, FileAccess.Read, FileShare.Read);
            stream.Seek(offset, SeekOrigin.Begin);
            // Throws EndOfStreamException if the file is shorter than the recorded size.
            stream.ReadExactly(chunk);

            return chunk;
        }
    }

    public void Release(Guid transferId)
    {
        lock (_sync)
        {
            // An unknown or already removed id is ignored.
            if (_transfers.Remove(transferId, out var transfer))
            {
                Delete(transfer);
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Transfers left by an earlier run can no longer be read.
        DeleteTransferDirectories();
        // Runs after the leftover cleanup, which returns early when the directory does not exist.
        Directory.CreateDirectory(_options.TemporaryDirectory);

        // The sweep runs once every IdleTimeout, so a transfer can outlive a limit by up to one
        // period unless a read or a new transfer sweeps earlier.
        _cleanupTimer = new Timer(_ =>
        {
            lock (_sync)
            {
                RemoveExpiredTransfers();
            }
        }, null, _options.IdleTimeout, _options.IdleTimeout);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopped first, so no new sweep starts against the map being cleared.
        _cleanupTimer?.Dispose();
        _cleanupTimer = null;

        lock (_sync)
        {
            foreach (var transfer in _transfers.Values)
            {
                Delete(transfer);
            }

            _transfers.Clear();
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _cleanupTimer?.Dispose();
    }

    private Transfer BeginTransfer()
    {
        lock (_sync)
        {
            RemoveExpiredTransfers();

            // The count includes transfers still being prepared, which expiry never removes.
            if (_transfers.Count >= _options.MaximumActiveTransfers)
            {
                throw new AttachmentTransferException(TooManyTransfersErrorCode);
            }

            var id = Guid.NewGuid();
            // The folder name is the id in "N" format, 32 hex digits without hyphens; the startup
            // cleanup finds leftover folders by this format.
            var transfer = new Transfer(id, Path.Combine(_options.TemporaryDirectory, id.ToString("N")), DateTime.UtcNow);
            Directory.CreateDirectory(transfer.Directory);
            _transfers.Add(id, transfer);

            return transfer;
        }
    }

    private async Task StageAsync(Transfer transfer, string fileName, Stream content, CancellationToken cancellationToken)
    {
        // Checked before the file is created, so a transfer never holds more than
        // MaximumAttachments items.
        if (transfer.Attachments.Count >= _options.MaximumAttachments)
        {
            throw new AttachmentTransferException(TooManyAttachmentsErrorCode);
        }

        if (fileName.Length > _options.MaximumFileNameLength)
        {
            throw new AttachmentTransferException(FileNameTooLongErrorCode);
        }

        // The index equals the item's position in Attachments; GetChunk and the file name both
        // rely on that.
        var index = transfer.Attachments.Count;
        long size = 0;
        var buffer = new byte[81920];

        // The file is closed before the item is added, so a failed copy leaves no entry, while its
        // bytes stay reserved until the transfer is released.
        await using (var file = new FileStream(GetAttachmentFilePath(transfer, index), FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            int read;
            while ((read = await content.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // Reserved before writing, so a broken limit throws before these bytes reach the
                // disk.
                Reserve(transfer, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                size += read;
            }
        }

        // ChunkCount rounds up: 16,385 bytes give 2 chunks, and an empty attachment gives 0, so
        // none of its chunks can be read.
        transfer.Attachments.Add(new MessageAttachmentTransferItemDto
        {
            Index = index,
            FileName = fileName,
            Size = size,
            ChunkCount = (int)((size + ChunkSize - 1) / ChunkSize)
        });
    }

    /// <summary>
    /// Counts bytes against the transfer's and the temporary directory's limits before they are
    /// written.
    /// </summary>
    private void Reserve(Transfer transfer, int bytes)
    {
        lock (_sync)
        {
            // Both limits are checked before either counter changes, so a throw leaves both totals
            // as they were.
            if (transfer.Bytes + bytes > _options.MaximumTransferBytes)
            {
                throw new AttachmentTransferException(TransferTooLargeErrorCode);
            }

            if (_temporaryBytes + bytes > _options.MaximumTemporaryBytes)
            {
                throw new AttachmentTransferException(TemporaryStorageFullErrorCode);
            }

            transfer.Bytes += bytes;
            _temporaryBytes += bytes;
        }
    }

    private MessageAttachmentsTransferDto Complete(Transfer transfer)
    {
        lock (_sync)
        {
            // From here on GetChunk may read the transfer and expiry may remove it.
            transfer.IsReady = true;
            transfer.LastAccessAt = DateTime.UtcNow;

            return new MessageAttachmentsTransferDto
            {
                TransferId = transfer.Id,
                ChunkSize = ChunkSize,
                Attachments = transfer.Attachments.ToList()
            };
        }
    }

    /// <summary>
    /// The caller holds the lock. Transfers still being prepared are left to their preparation
    /// timeout.
    /// </summary>
    private void RemoveExpiredTransfers()
    {
        var now = DateTime.UtcNow;
        // Collected into a list first, because the dictionary cannot be changed while it is being
        // enumerated.
        var expired = _transfers.Values
            .Where(x => x.IsReady &&
                        (now - x.LastAccessAt > _options.IdleTimeout || now - x.CreatedAt > _options.MaximumLifetime))
            .ToList();

        foreach (var transfer in expired)
        {
            _transfers.Remove(transfer.Id);
            Delete(transfer);
        }
    }

    /// <summary>
    /// The caller holds the lock.
    /// </summary>
    private void Delete(Transfer transfer)
    {
        // Subtracting and zeroing together keeps the shared total from being reduced twice for one
        // transfer.
        _temporaryBytes -= transfer.Bytes;
        transfer.Bytes = 0;

        // A failed delete is only logged; the bytes are freed from the count even though files may
        // remain on disk.
        try
        {
            if (Directory.Exists(transfer.Directory))
            {
                Directory.Delete(transfer.Directory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error(ex, $"Failed to delete attachment transfer {transfer.Id}");
        }
    }

    /// <summary>
    /// Only the transfers' own folders (named by their id) are deleted, whatever else the
    /// configured directory holds.
    /// </summary>
    private void DeleteTransferDirectories()
    {
        if (!Directory.Exists(_options.TemporaryDirectory))
        {
            return;
        }

        foreach (var directory in Directory.EnumerateDirectories(_options.TemporaryDirectory))
        {
            // Unlike Delete, an IO error here is not caught, and it fails StartAsync.
            if (Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    private static string GetAttachmentFilePath(Transfer transfer, int index)
    {
        // Files are named by the attachment's index, so names taken from the message never become
        // part of a path.
        return Path.Combine(transfer.Directory, index.ToString());
    }
}
