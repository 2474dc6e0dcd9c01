/*
 * Requests a storages refresh and exposes an observable of refresh signals.
 */
namespace ixvoTra.Sync.Application.UIRefresher;

public interface IUIRefresherService
{
    IObservable<bool> RefreshStoragesChanged { get; }

    void RefreshStorages(bool refreshCache = true);
}
