/*
 * Exposes storage-refresh notifications from the injected StoragesRefreshStream as an observable;
 * asking for a refresh from here throws NotSupportedException.
 */
using ixvoTra.Sync.Application.UIRefresher;

namespace ixvoTra.Sync.UI.Services;

internal class UIRefresherServiceImpl : IUIRefresherService
{
    public UIRefresherServiceImpl(StoragesRefreshStream storagesRefreshStream)
    {
        StoragesRefreshStream = storagesRefreshStream;
    }

    private StoragesRefreshStream StoragesRefreshStream { get; }
    /// <summary>
    /// The stream itself is the observable, so each subscriber goes through StoragesRefreshStream.
    /// </summary>
    public IObservable<bool> RefreshStoragesChanged => StoragesRefreshStream;

    public void RefreshStorages(bool refreshCache = true)
    {
        throw new NotSupportedException();
    }
}
