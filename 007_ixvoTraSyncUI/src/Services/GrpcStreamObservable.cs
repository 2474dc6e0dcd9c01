/*
 * Subclasses supply the call, the mapping from message to result and a name for log lines. A
 * single background loop reads the stream and pushes each mapped message into one subject that all
 * observers share. A lock-guarded subscriber count decides when that loop starts and when its
 * token is cancelled.
 */
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Grpc.Core;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Turns a gRPC server stream into an observable. The first subscriber opens the stream, the last
/// one to leave closes it; every subscriber shares the one stream. A failed or ended stream is
/// reopened after a delay.
/// </summary>
internal abstract class GrpcStreamObservable<TMessage, TResult> : IObservable<TResult>
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly ILogger logger;
    private readonly Subject<TResult> subject = new();
    private readonly object locker = new();
    /// <summary>
    /// Going from 0 to 1 starts the loop. With two subscribers, the first dispose takes it from 2
    /// to 1 and reading goes on; the second takes it to 0 and cancels.
    /// </summary>
    private int subscribersCount;
    private CancellationTokenSource? readCancellation;

    protected GrpcStreamObservable(ILogger logger)
    {
        this.logger = logger;
    }

    protected abstract string SubscriptionName { get; }

    protected abstract AsyncServerStreamingCall<TMessage> CreateCall();

    protected abstract TResult Map(TMessage message);

    protected virtual void OnSubscriptionFailed(Exception exception)
    {
    }

    protected void Publish(TResult value)
    {
        subject.OnNext(value);
    }

    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        IDisposable subscription = subject.Subscribe(observer);

        lock (locker)
        {
            if (subscribersCount++ == 0)
            {
                readCancellation = new CancellationTokenSource();
                CancellationToken token = readCancellation.Token;
                // Each loop keeps its own token. If the count drops to zero and a new subscriber
                // arrives, the old loop exits on its cancelled token while a fresh one starts.
                _ = Task.Run(() => ReadStream(token));
            }
        }

        return Disposable.Create(() =>
        {
            subscription.Dispose();

            lock (locker)
            {
                if (--subscribersCount == 0)
                {
                    readCancellation?.Cancel();
                    readCancellation = null;
                }
            }
        });
    }

    private async Task ReadStream(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using AsyncServerStreamingCall<TMessage> call = CreateCall();

                // Observers are called on this background thread. An exception from Map is caught
                // below, and the stream is reopened after the delay.
                await foreach (TMessage message in call.ResponseStream.ReadAllAsync(token))
                {
                    Publish(Map(message));
                }

                logger.Info($"Subscription \"{SubscriptionName}\" ended by the service");
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Any exception raised once cancellation is requested ends the loop quietly,
                // without logging or calling OnSubscriptionFailed.
                return;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Subscription \"{SubscriptionName}\" failed");
                OnSubscriptionFailed(ex);
            }

            try
            {
                await Task.Delay(RetryDelay, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
