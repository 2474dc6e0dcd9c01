/*
 * Starts a recursive storage scan by resolving, from a fresh service scope, the enumerator
 * registered under the scan's storage type. For cloud storages scanned without a path scope, it
 * first fetches the configured email folder paths for the storage id. It then streams every index
 * the enumerator yields, keeping the scope alive until enumeration ends.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Application.Indexing.Enumerators;

internal class EntriesEnumeratorFactory(IServiceScopeFactory serviceScopeFactory) : IEntriesEnumeratorFactory
{
    readonly IServiceScopeFactory _serviceScopeFactory = serviceScopeFactory;

    public async IAsyncEnumerable<BaseIndex?> RecursiveEnumerate(StorageScanOptions scanOptions, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because this is an async iterator, the scope stays open until the caller finishes or
        // disposes the enumeration, so scoped services used by the enumerator remain valid between
        // yields.
        using var scope = _serviceScopeFactory.CreateScope();
        var enumerator = scope.ServiceProvider
                                .GetRequiredKeyedService<IEntriesEnumerator<BaseIndex>>(scanOptions.StorageType);

        IReadOnlyList<string> emailFolderPaths = Array.Empty<string>();

        // File system storages and path-scoped scans keep an empty folder list, so no remote fetch
        // happens for them.
        if (!scanOptions.IsPathScoped && scanOptions.StorageType is not StorageType.FileSystem)
        {
            var fetchClient = scope.ServiceProvider.GetRequiredService<Application.HttpClients.IFetchClient>();
            emailFolderPaths = await fetchClient.GetCloudStorageFolderPathsOptionByStorageId(scanOptions.StorageId);
        }

        await foreach (var index in enumerator.RecursiveEnumerate(scanOptions, emailFolderPaths, cancellationToken))
        {
            yield return index;
        }
    }
}
