using System.Runtime.CompilerServices;
using ixvoTra.Sync.Application.Attachments;
using ixvoTra.Sync.Application.Common.Models;
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Application.Hubs.Models;
using ixvoTra.Sync.Application.Indexing.FileParsers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ixvoTra.Sync.Tests.Application;

/// <summary>
/// Each test gets its own instance and temp directory; DisposeAsync stops and disposes every
/// service started here, then deletes the directory.
/// </summary>
public sealed class AttachmentTransferTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory("ixvotra-transfers-").FullName;
    private readonly List<MessageAttachmentsTransferService> _services = [];

    private MessageAttachmentsTransferService Start(Action<AttachmentTransferOptions>? configure = null)
    {
        var options = new AttachmentTransferOptions { TemporaryDirectory = _directory };
        configure?.Invoke(options);
        var service = new MessageAttachmentsTransferService(Options.Create(options), NullLogger<MessageAttachmentsTransferService>.Instance);
        // Start is synchronous, so it blocks on StartAsync; the service is recorded so
        // DisposeAsync can stop it.
        service.StartAsync(default).GetAwaiter().GetResult();
        _services.Add(service);
        return service;
    }

    /// <summary>
    /// Bytes count up from 0 and wrap at 256, so chunks read back out of order fail the comparison.
    /// For example, size 5 gives 0, 1, 2, 3, 4.
    /// </summary>
    private static FileContentDto File(string name, int size) => new(name, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());

    /// <summary>
    /// Concatenates every chunk of one attachment in index order.
    /// </summary>
    private static byte[] Read(IMessageAttachmentsTransferService service, MessageAttachmentsTransferDto transfer, int index) =>
        Enumerable.Range(0, transfer.Attachments[index].ChunkCount)
            .SelectMany(chunk => service.GetChunk(new MessageAttachmentChunkQuery { TransferId = transfer.TransferId, AttachmentIndex = index, ChunkIndex = chunk }))
            .ToArray();

    [Fact]
    public void StagedAttachmentsAreReadBackInChunksUntilReleased()
    {
        var service = Start();
        // Two full chunks plus 5 bytes, so it spans 3 chunks and the last one holds 5 bytes.
        var big = File("big.pdf", MessageAttachmentsTransferService.ChunkSize * 2 + 5);

        var transfer = service.Create([File("a.txt", 3), big]);

        Assert.Equal(["a.txt", "big.pdf"], transfer.Attachments.Select(x => x.FileName));
        Assert.Equal(3, transfer.Attachments[1].ChunkCount);
        Assert.Equal(big.ContentBytes, Read(service, transfer, 1));

        service.Release(transfer.TransferId);

        // After release, nothing staged for the transfer may remain on disk.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_directory));
        Assert.Throws<InvalidOperationException>(() => Read(service, transfer, 0));
    }

    [Theory]
    [InlineData(nameof(AttachmentTransferOptions.MaximumAttachments), MessageAttachmentsTransferService.TooManyAttachmentsErrorCode)]
    [InlineData(nameof(AttachmentTransferOptions.MaximumFileNameLength), MessageAttachmentsTransferService.FileNameTooLongErrorCode)]
    [InlineData(nameof(AttachmentTransferOptions.MaximumTransferBytes), MessageAttachmentsTransferService.TransferTooLargeErrorCode)]
    [InlineData(nameof(AttachmentTransferOptions.MaximumActiveTransfers), MessageAttachmentsTransferService.TooManyTransfersErrorCode)]
    public void LimitsRefuseTheTransferAndLeaveNothingBehind(string limit, string errorCode)
    {
        var service = Start(o =>
        {
            // Only the limit under test can be hit. The refused request has 2 attachments,
            // 5-character names and 12 bytes in all, against limits of 1, 4 and 10 or of 10, 100
            // and 1000.
            o.MaximumAttachments = limit == nameof(o.MaximumAttachments) ? 1 : 10;
            o.MaximumFileNameLength = limit == nameof(o.MaximumFileNameLength) ? 4 : 100;
            o.MaximumTransferBytes = limit == nameof(o.MaximumTransferBytes) ? 10 : 1000;
            // One active transfer is allowed in every case; only the active-transfers case fills
            // that slot first.
            o.MaximumActiveTransfers = 1;
        });
        if (limit == nameof(AttachmentTransferOptions.MaximumActiveTransfers))
            service.Create([File("a.txt", 1)]);

        var error = Assert.Throws<AttachmentTransferException>(() => service.Create([File("a.txt", 6), File("b.txt", 6)]));

        Assert.Equal(errorCode, error.ErrorCode);
        // The transfer that fills the slot keeps its directory; a refused one leaves none.
        Assert.Equal(limit == nameof(AttachmentTransferOptions.MaximumActiveTransfers) ? 1 : 0, Directory.EnumerateDirectories(_directory).Count());
    }

    [Fact]
    public async Task MessageOverItsSizeLimitIsRefusedBeforeReading()
    {
        // The 5-byte message is over the 4-byte limit, so it must be refused before the attachment
        // enumerator is ever called.
        var service = Start(o => o.MaximumEmlBytes = 4);
        var read = false;

        var error = await Assert.ThrowsAsync<AttachmentTransferException>(() => service.CreateAsync("m.eml",
            _ => Task.FromResult<Stream>(new MemoryStream(new byte[5])),
            (_, ct) => { read = true; return Attachments(ct); }));

        Assert.Equal(MessageAttachmentsTransferService.MessageTooLargeErrorCode, error.ErrorCode);
        Assert.False(read);
    }

    [Fact]
    public async Task PreparationThatOutlastsItsTimeoutIsRefused()
    {
        // The enumerator waits 30 s before yielding, far past the 100 ms timeout, so only the
        // timeout can end it.
        var service = Start(o => o.PreparationTimeout = TimeSpan.FromMilliseconds(100));

        var error = await Assert.ThrowsAsync<AttachmentTransferException>(() => service.CreateAsync("m.msg",
            _ => Task.FromResult<Stream>(new MemoryStream(new byte[5])),
            (_, ct) => Attachments(ct, TimeSpan.FromSeconds(30))));

        Assert.Equal(MessageAttachmentsTransferService.PreparationTimeoutErrorCode, error.ErrorCode);
        Assert.Empty(Directory.EnumerateDirectories(_directory));
    }

    [Fact]
    public async Task IdleTransferExpires()
    {
        var service = Start(o =>
        {
            o.IdleTimeout = TimeSpan.FromMilliseconds(200);
            // The lifetime is a minute, so within this test only the 200 ms idle timeout can end
            // the transfer.
            o.MaximumLifetime = TimeSpan.FromMinutes(1);
        });
        var transfer = await service.CreateAsync("m.eml",
            _ => Task.FromResult<Stream>(new MemoryStream(new byte[5])),
            (_, ct) => Attachments(ct));

        Assert.Equal([1, 2, 3], Read(service, transfer, 0));
        // Three idle periods with no read in between.
        await Task.Delay(600);

        Assert.Throws<InvalidOperationException>(() => Read(service, transfer, 0));
    }

    /// <summary>
    /// A zero delay yields at once. EnumeratorCancellation ties the token passed to
    /// GetAsyncEnumerator to this parameter, so cancelling it ends the wait.
    /// </summary>
    private static async IAsyncEnumerable<ParsedMessageAttachment> Attachments(
        [EnumeratorCancellation] CancellationToken cancellationToken, TimeSpan delay = default)
    {
        await Task.Delay(delay, cancellationToken);
        // The attachment is disposed when the enumerator resumes after the yield or is disposed,
        // so its stream must be read before the next item is requested.
        await using var attachment = new ParsedMessageAttachment("x.bin", new MemoryStream([1, 2, 3]));
        yield return attachment;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var service in _services)
        {
            await service.StopAsync(default);
            service.Dispose();
        }

        // Recursive, so it also removes anything a failing test left behind.
        Directory.Delete(_directory, true);
    }
}
