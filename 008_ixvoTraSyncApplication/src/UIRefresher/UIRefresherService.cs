using System.Reactive.Subjects;
using ixvoTra.Sync.Application.Storages;

namespace ixvoTra.Sync.Application.UIRefresher;

/// <summary>
/// Server-side refresher: each request is pushed to the current subscribers (the in-process UI or
/// the gRPC stream to the client UI).
/// </summary>
internal class UIRefresherService(IStoragesService storagesService) : IUIRefresherService
{
    private readonly Subject<bool> _refreshStoragesSubject = new();

    public IObservable<bool> RefreshStoragesChanged => _refreshStoragesSubject;

    public void RefreshStorages(bool refreshCache = true)
    {
        // With refreshCache the storage cache is reloaded from the server first, then the
        // subscribers are signalled.
        if (refreshCache)
        {
            _ = storagesService.GetStorages(true).ContinueWith(_ => _refreshStoragesSubject.OnNext(true));
            return;
        }

        _refreshStoragesSubject.OnNext(false);
    }
}
