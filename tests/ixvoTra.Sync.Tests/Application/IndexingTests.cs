using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Indexing;
using ixvoTra.Sync.Application.Indexing.Directories;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Shared.Storages;
using Lucene.Net.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using LuceneDirectory = Lucene.Net.Store.Directory;

namespace ixvoTra.Sync.Tests.Application;

/// <summary>
/// Index entries go in through the background workers, as the scans and watchers queue them, and
/// come out through the searchers the program registers, over indices in a temp folder.
/// </summary>
public sealed class IndexingTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own index folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ixvotra-indexing-" + Guid.NewGuid().ToString("N"));
    private readonly Storages _storages = new();
    private readonly Guid _storageId = Guid.NewGuid();
    private readonly Guid _otherStorageId = Guid.NewGuid();
    private ServiceProvider _services = null!;

    private ILuceneBackgroundWorker<FolderIndex> Folders => _services.GetRequiredService<ILuceneBackgroundWorker<FolderIndex>>();
    private ILuceneBackgroundWorker<MessageIndex> Messages => _services.GetRequiredService<ILuceneBackgroundWorker<MessageIndex>>();
    private ISearcherFactory Searchers => _services.GetRequiredService<ISearcherFactory>();

    public async Task InitializeAsync()
    {
        // The second storage keeps the StorageDto defaults; it stays listed until a test removes
        // it for the actuality check.
        _storages.List = [new StorageDto { Id = _storageId, Type = StorageType.FileSystem }, new StorageDto { Id = _otherStorageId }];

        var services = new ServiceCollection().AddLogging();
        services.AddServerSideServices(new ConfigurationBuilder().Build());
        services.AddSingleton<IStoragesService>(_storages);
        // Registered after AddServerSideServices, so these containers are the ones resolved and
        // all index files go under _root.
        services.AddSingleton<IFolderIndexDirectoryContainer>(new TempIndex(Path.Combine(_root, "folders")));
        services.AddSingleton<IMessageIndexDirectoryContainer>(new TempIndex(Path.Combine(_root, "messages")));
        _services = services.BuildServiceProvider();

        // The workers are started as a host would start them; Written restarts them to flush.
        await ((IHostedService)Folders).StartAsync(CancellationToken.None);
        await ((IHostedService)Messages).StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // Stopping commits what is queued, so the workers stop before the provider is disposed.
        await ((IHostedService)Folders).StopAsync(CancellationToken.None);
        await ((IHostedService)Messages).StopAsync(CancellationToken.None);
        await _services.DisposeAsync();
        // Qualified because Lucene.Net.Store, imported above, also has a Directory type.
        System.IO.Directory.Delete(_root, true);
    }

    [Fact]
    public async Task FoldersQueuedToTheWorkerAreFoundByQueryNamePathAndAcl()
    {
        InsertFolders(1, "/data/Mail", "/data/Mail/Invoices 2024", "/data/Mail/Projects", "/data/Mail/Projects/Alpha", "/data/Mail/Projects Old");
        // Beta is the only folder here for "bob" and the one later found by reference number and
        // asserted read-only.
        Folders.EnqueueIndexForInsert(new FolderIndex("/data/Mail/Projects/Beta", _storageId, "Beta", "", "", ["bob"], true, "PRJ-7") { ScanTime = 1 });
        Folders.EnqueueIndexForInsert(new FolderIndex("/other/Invoices", _otherStorageId, "Invoices", "", "", ["alice"]) { ScanTime = 1 });
        await Written();
        // Five folders from InsertFolders plus Beta; the other storage's entry is counted apart.
        Assert.Equal(6, Counts().FolderCountPerStorage[_storageId]);

        var folders = Searchers.GetFolderSearcher();
        // With no scopes, both storages are searched, so the other storage's "Invoices" is found
        // too.
        var byQuery = await folders.SearchByQuery(new FolderSearchQueryInput { Query = "invoices" });
        Assert.Equal(["/data/Mail/Invoices 2024", "/other/Invoices"], byQuery.Items.Select(x => x.Path).Order());

        var scopes = new List<StorageSearchScopeInput> { new() { StorageId = _storageId }, new() { StorageId = _otherStorageId, IgnoreAcl = true } };
        // Bob sees only ACL-matched entries in the first storage, but everything in the second,
        // where IgnoreAcl lets alice's folder through.
        var forBob = await folders.SearchByQuery(new FolderSearchQueryInput { Query = "invoices beta", StorageSearchScopes = scopes }, ["bob"]);
        Assert.Equal(["/data/Mail/Projects/Beta", "/other/Invoices"], forBob.Items.Select(x => x.Path).Order());
        Assert.True(forBob.Items.Single(x => x.StorageId == _storageId).IsReadOnly);

        Assert.Equal("/data/Mail/Projects/Alpha", Assert.Single(folders.SearchByName(new FilterRequestOptions("ALPHA", _storageId), true)).Path);
        Assert.Equal("/data/Mail/Invoices 2024", Assert.Single(folders.SearchByName(new FilterRequestOptions("invoices", _storageId), false)).Path);
        Assert.Equal("PRJ-7", Assert.Single(folders.SearchByReferenceNumber([new FilterRequestOptions("prj-7", _storageId)])).ReferenceNumber);
        // With the trailing slash, "/data/Mail/Projects Old" is excluded, while
        // "/data/Mail/Projects" itself is still returned.
        Assert.Equal(["/data/Mail/Projects", "/data/Mail/Projects/Alpha", "/data/Mail/Projects/Beta"],
            folders.SearchAllByPathPrefix(_storageId, "/data/Mail/Projects/").Select(x => x.Path).Order());
    }

    [Fact]
    public async Task NameFiltersMatchNamesWithQuerySyntaxCharactersAsTyped()
    {
        // "Smith" also matches the query "smith", so only the filter narrows the result to one.
        InsertFolders(1, "/data/Mail/Smith-Jones (2024)", "/data/Mail/Smith");
        await Written();

        // A whole name, a name's start and a name's end.
        foreach (var filter in new[] { @"\Smith-Jones (2024)\", @"\Smith-J", @"-Jones (2024)\" })
        {
            // Hyphens and parentheses are operators in Lucene query syntax; the filter must match
            // them literally.
            var found = await Searchers.GetFolderSearcher().SearchByQuery(new FolderSearchQueryInput { Query = "smith", AdditionalFilters = [filter] });
            Assert.Equal("/data/Mail/Smith-Jones (2024)", Assert.Single(found.Items).Path);
        }
    }

    [Fact]
    public async Task WorkerPurgesStaleEntriesDeletesPathsAndDropsRemovedStorages()
    {
        InsertFolders(1, "/data/Mail", "/data/Mail/A", "/data/Mail/A/Sub", "/data/Mail/B", "/data/Mail/C");
        // This entry belongs to the other storage, which the purge below does not touch.
        Folders.EnqueueIndexForInsert(new FolderIndex("/other", _otherStorageId, "other", "", "", []) { ScanTime = 1 });

        // A second scan finds all but B; the purge after it drops B only.
        InsertFolders(2, "/data/Mail", "/data/Mail/A", "/data/Mail/A/Sub", "/data/Mail/C");
        Folders.PurgeStaleIndicesForStorage(ScanOptions(2));
        await Written();
        // The five first-scan folders less B.
        Assert.Equal(4, Counts().FolderCountPerStorage[_storageId]);

        // Deleting the path removes A and A/Sub; C goes separately, so 4 − 2 − 1 leaves only
        // /data/Mail.
        Folders.DeleteIndexesOnPath(_storageId, "/data/Mail/A");
        Folders.EnqueueIndexForDelete(new FolderIndex("/data/Mail/C", _storageId, "C", "", "", []));
        Folders.RequestMergeSegments();
        await Written();
        Assert.Equal((1, 1), (Counts().FolderCountPerStorage[_storageId], Counts().FolderCountPerStorage[_otherStorageId]));

        // Dropping the other storage from the list is what the actuality check acts on; its
        // entries fall to 0.
        _storages.List = [_storages.List[0]];
        Folders.RequestCheckStoragesActuality();
        await Written();
        Assert.Equal((1, 0), (Counts().FolderCountPerStorage[_storageId], Counts().FolderCountPerStorage[_otherStorageId]));
    }

    [Fact]
    public async Task MessagesQueuedToTheWorkerAreFoundAndPagedByCursor()
    {
        // Days 1 to 3 give sent dates of 1 to 3 January, so the newest-first order is m3, m2, m1.
        for (var i = 1; i <= 3; i++)
        {
            Messages.EnqueueIndexForInsert(Message($"/data/Mail/Inbox/m{i}.eml", $"Quarterly report {i}", i, ["alice"]));
        }
        // Day 9, the newest, is outside the Inbox path and readable by "bob" only.
        Messages.EnqueueIndexForInsert(Message("/data/Mail/Archive/old.eml", "Quarterly report archived", 9, ["bob"]));
        await Written();
        Assert.Equal(4, Counts().MessageCountPerStorage[_storageId]);

        var messages = Searchers.GetMessageSearcher();
        var stored = messages.SearchByStorageIdAndPath(_storageId, "/data/Mail/Inbox/m2.eml")!;
        Assert.Equal(("Quarterly report 2", "Body of Quarterly report 2", "sender@example.com", "in-reply"),
            (stored.MessageSubject, stored.MessageBody, stored.MessageSender, Assert.Single(stored.InReplyToIds)));
        // "conv-9" is old.eml's conversation; the folder comes back with a trailing backslash.
        Assert.Equal("/data/Mail/Archive\\", messages.SearchFolderByMessage("conv-9", null!, null!));

        // Browsing a folder lists its messages newest first, a page at a time.
        var browse = new MessageSearchQueryInput { Path = "/data/Mail/Inbox", TopCount = 2 };
        // TopCount 2 over 3 Inbox messages: the first page holds 2 and the cursor page the
        // remaining 1.
        var page = await messages.SearchByQuery(browse);
        browse.NextCursor = page.NextCursor;
        var browsed = page.Items.Concat((await messages.SearchByQuery(browse)).Items);
        Assert.Equal(["m3.eml", "m2.eml", "m1.eml"], browsed.Select(x => Path.GetFileName(x.Path)));

        var query = new MessageSearchQueryInput { Text = "quarterly", TopCount = 3 };
        // Four matches with TopCount 3 give pages of 3 and 1; four distinct paths show that no
        // item repeats across pages.
        var first = await messages.SearchByQuery(query);
        query.NextCursor = first.NextCursor;
        var second = await messages.SearchByQuery(query);
        Assert.Equal(4, first.Items.Concat(second.Items).Select(x => x.Path).Distinct().Count());
        Assert.Single(second.Items);

        // Both date bounds are inclusive: messages sent exactly on either bound are found.
        var dated = await messages.SearchByQuery(new MessageSearchQueryInput { Text = "quarterly", FromDate = new DateTime(2024, 1, 2), ToDate = new DateTime(2024, 1, 3) });
        // m1 (1 January) and old.eml (9 January) fall outside the bounds.
        Assert.Equal(["m2.eml", "m3.eml"], dated.Items.Select(x => Path.GetFileName(x.Path)).Order());

        var scopes = new List<StorageSearchScopeInput> { new() { StorageId = _storageId } };
        // No IgnoreAcl on this scope, so only old.eml, the one entry carrying "bob", is found.
        var forBob = await messages.SearchByQuery(new MessageSearchQueryInput { Text = "report", StorageSearchScopes = scopes }, ["bob"]);
        Assert.Equal("/data/Mail/Archive/old.eml", Assert.Single(forBob.Items).Path);
    }

    private void InsertFolders(long scanTime, params string[] paths)
    {
        foreach (var path in paths)
        {
            Folders.EnqueueIndexForInsert(new FolderIndex(path, _storageId, Path.GetFileName(path), "", "", ["alice"]) { ScanTime = scanTime });
        }
    }

    /// <summary>
    /// day sets the sent and created dates in January 2024 and the ids. For example, day 9 gives
    /// "conv-9" and "id-9".
    /// </summary>
    private MessageIndex Message(string path, string subject, int day, IReadOnlyList<string> acl) => new(path, _storageId, "", acl)
    {
        ScanTime = 1,
        MessageSubject = subject,
        MessageBody = "Body of " + subject,
        MessageSender = "sender@example.com",
        MessageSentOn = new DateTime(2024, 1, day).Ticks,
        MessageCreatedAt = new DateTime(2024, 1, day).Ticks,
        MessageConversationId = $"conv-{day}",
        MessageId = $"id-{day}",
        InReplyToIds = ["in-reply"]
    };

    /// <summary>
    /// The purge is limited to this storage under "/data/Mail"; scanTime is the latest scan, and
    /// older entries count as stale.
    /// </summary>
    private StorageScanOptions ScanOptions(long scanTime) => new(_storageId, "", scanTime, "/data/Mail",
        ScanMode.Folders, ScanType.Manual, IndexingMode.Full, StorageType.FileSystem, "", "", 0);

    private IndexCountsPerStorage Counts() =>
        _services.GetRequiredService<IIndexCountsService>().GetIndexCounts([_storageId, _otherStorageId]).Result;

    /// <summary>
    /// Stopping a worker writes and commits all it was queued; it is started again after.
    /// </summary>
    private async Task Written()
    {
        foreach (var worker in new IHostedService[] { (IHostedService)Folders, (IHostedService)Messages })
        {
            await worker.StopAsync(CancellationToken.None);
            await worker.StartAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// One type serves both containers; each instance opens its own folder, so folder and message
    /// indices stay apart.
    /// </summary>
    private sealed class TempIndex(string path) : IFolderIndexDirectoryContainer, IMessageIndexDirectoryContainer
    {
        private readonly LuceneDirectory _directory = FSDirectory.Open(path);

        public LuceneDirectory GetDirectory() => _directory;
    }

    /// <summary>
    /// GetStorages returns copies, so reassigning List later does not change a collection already
    /// handed out.
    /// </summary>
    private sealed class Storages : IStoragesService
    {
        public List<StorageDto> List { get; set; } = [];

        public Task<StorageDto?> GetStorage(Guid storageId, CancellationToken cancellationToken = default) =>
            Task.FromResult(List.FirstOrDefault(x => x.Id == storageId));

        public Task<IReadOnlyCollection<StorageDto>> GetStorages(bool refresh = false, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyCollection<StorageDto>>(List.ToList());

        public Task<IReadOnlyList<StorageDto>> GetScannableStorages(bool refresh = false, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<StorageDto>>(List.ToList());

        public Task AddCachedStorage(StorageDto storage, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task RemoveCachedStorage(Guid storageId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
