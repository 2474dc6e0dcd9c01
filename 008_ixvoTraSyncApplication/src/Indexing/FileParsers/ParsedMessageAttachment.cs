/*
 * Pairs an attachment's file name with a readable content stream. The stream is either given
 * directly or filled by a serializer running on a background task that writes into an in-memory
 * pipe. Content is the pipe's reader side, so the caller can read while serialization continues.
 * Disposal cancels the serializer, closes Content and waits for the task to finish.
 */
using System.IO.Pipelines;

namespace ixvoTra.Sync.Application.Indexing.FileParsers;

public sealed class ParsedMessageAttachment : IAsyncDisposable
{
    private readonly CancellationTokenSource _serializationCancellation;
    private readonly Task _serialization;
    private int _disposed;

    public ParsedMessageAttachment(string fileName, Stream content)
    {
        FileName = fileName;
        Content = content;
    }

    public ParsedMessageAttachment(
        string fileName,
        Func<Stream, CancellationToken, Task> serializeContent,
        CancellationToken cancellationToken)
    {
        FileName = fileName;
        // The writer pauses once 64 KiB sit unread and resumes when the backlog falls to 32 KiB.
        var pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 65536, resumeWriterThreshold: 32768));
        Content = pipe.Reader.AsStream(false);
        _serializationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Use a separate task instead of the more backpressure based model of the pipe 
        // so that the entire message can be serialised without potentially blocking the upload of the attachment.
        _serialization = Task.Run(async () =>
        {
            Exception? error = default;
            try
            {
                await using var destination = pipe.Writer.AsStream(true);
                await serializeContent(destination, _serializationCancellation.Token);
            }
            catch (Exception exception)
            {
                error = exception;
            }
            finally
            {
                // Completing with the caught exception makes reads of Content fail with it instead
                // of ending normally.
                await pipe.Writer.CompleteAsync(error);
            }
        });
    }

    public string FileName { get; }
    public Stream Content { get; }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try
        {
            _serializationCancellation?.Cancel();
            await Content.DisposeAsync();
            if (_serialization != null)
                await _serialization;
        }
        finally
        {
            _serializationCancellation?.Dispose();
        }
    }
}
