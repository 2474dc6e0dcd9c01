using System.Reactive.Subjects;

namespace ixvoTra.Sync.Application.UIRefresher;

/// <summary>
/// Server-side refresher: each request is pushed to the current subscribers (the in-process UI or
/// the gRPC stream to the client UI).
/// </summary>
internal class UIRefresherService : IUIRefresherService
{
    private readonly Subject<bool> _refreshStoragesSubject = new();

    public IObservable<bool> RefreshStoragesChanged => _refreshStoragesSubject;

    public void RefreshStorages(bool refreshCache = true)
    {
        _refreshStoragesSubject.OnNext(refreshCache);
    }
}
