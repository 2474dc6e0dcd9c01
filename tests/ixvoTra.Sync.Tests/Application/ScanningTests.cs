/*
 * Starts the service-side host as the programs build it, with a temp data folder and the back-end
 * replaced by a DispatchProxy that answers the few calls the jobs make from in-memory lists.
 * ApplicationHost is a class fixture, so one host is shared by every test in ScanningTests, and
 * each test isolates itself by adding its own file-system storage on a new temp folder. Tests
 * write .eml and .msg files, then run manual scans, let the watcher react or let scheduled jobs
 * fire, and poll the searchers or the fake back-end through Until until the index or the recorded
 * calls show the expected state.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.Indexing.Models;
using ixvoTra.Sync.Application.Logger;
using ixvoTra.Sync.Application.Indexing.Scanning;
using ixvoTra.Sync.Application.Indexing.Searchers;
using ixvoTra.Sync.Application.Indexing.Watchers;
using ixvoTra.Sync.Application.Services;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Domain.OAuth;
using ixvoTra.Sync.Domain.SyncEvents;
using ixvoTra.Sync.Shared.Storages;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenMcdf;
using Quartz;
using Serilog;
using Xunit;

namespace ixvoTra.Sync.Tests.Application;

/// <summary>
/// The back-end's answers to the calls these jobs make (storages, profile, user options, storage
/// update); any other call fails.
/// </summary>
public class BackEnd : DispatchProxy
{
    /// <summary>
    /// Read and changed both by the host's jobs and by tests, so every access, here and in the
    /// tests, locks this BackEnd instance.
    /// </summary>
    public readonly List<StorageDto> Storages = [];
    public readonly List<UpdateStorageDto> Updates = [];
    public readonly UserProfile Profile = new() { Id = Guid.NewGuid() };
    /// <summary>
    /// Zero until a test sets it; GetUserOptions reports it as the retention period in months.
    /// </summary>
    public int RetentionMonths;

    /// <summary>
    /// Dispatches on the interface method's name only, so overloads sharing a name get the same
    /// answer.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        lock (this)
        {
            switch (method!.Name)
            {
                case nameof(IFetchClient.GetStorages):
                    // Returns a new list so a later Add or Remove by a test cannot change a
                    // collection a caller already holds.
                    return Task.FromResult<IReadOnlyCollection<StorageDto>>(Storages.ToList());
                case nameof(IFetchClient.GetUserProfile):
                    return Task.FromResult(Profile);
                case nameof(IFetchClient.GetUserOptions):
                    return Task.FromResult(new UserOptionsDto { SyncMessageEventsRetention = new() { Option = new() { RetentionPeriodInMonths = RetentionMonths } } });
                case nameof(IFetchClient.UpdateStorage):
                    // Recorded for tests to inspect, then acknowledged with an empty result.
                    Updates.Add((UpdateStorageDto)args![0]!);
                    return Task.FromResult(new ResultDto<StorageDto>());
                default:
                    throw new NotSupportedException(method.Name);
            }
        }
    }
}

/// <summary>
/// Registered by the fixture the way the programs add it; it reports the base class's _version
/// field.
/// </summary>
public class VersionService : VersionServiceBase
{
    public override string GetCommonInfo() => _version;
}

/// <summary>
/// Opening a location does nothing here.
/// </summary>
public class FileManager : IFileManagerService
{
    public Task Open(string location) => Task.CompletedTask;
}

/// <summary>
/// The service side as the programs join it (AddCommonServices, AddPlatformDirectoryAcl,
/// AddServerSideServices, hosted services started), its data folder in a temp folder.
/// </summary>
public sealed class ApplicationHost : IAsyncLifetime
{
    /// <summary>
    /// Holds the data folder and every storage folder, so deleting it in DisposeAsync removes
    /// everything a test created.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("ixvotra-app-").FullName;
    public readonly IFetchClient FetchClient = DispatchProxy.Create<IFetchClient, BackEnd>();
    /// <summary>
    /// DispatchProxy.Create returns an object derived from BackEnd, so the cast exposes the lists
    /// behind the proxy.
    /// </summary>
    public BackEnd BackEnd => (BackEnd)FetchClient;
    private IHost _host = null!;

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // The program keeps its db, indices and settings in the user's local data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // Runs after XDG_DATA_HOME is set, so the directories and the service log are created
        // under Root.
        ApplicationConstants.EnsureDirectories();
        LoggerStartup.Init(false, ApplicationConstants.LogServiceFilePath, RollingInterval.Day);
        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new());
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Server:BaseUrl"] = "http://127.0.0.1:9/",
            ["Server:FileHubUrl"] = "http://127.0.0.1:9/hub"
        });
        // The server addresses point at a loopback port; back-end calls go through the proxy
        // registered below.
        builder.Services.AddCommonServices(builder.Configuration).AddPlatformDirectoryAcl().AddServerSideServices(builder.Configuration);
        // What the programs add beside the application's own registrations.
        builder.Services.AddSingleton<IVersionService, VersionService>().AddSingleton<IFileManagerService, FileManager>();
        // Registered after AddServerSideServices, so this proxy is the IFetchClient the container
        // resolves, since the last registration wins.
        builder.Services.AddSingleton(FetchClient);
        _host = builder.Build();
        await _host.StartAsync();
        // Stores a sign-in with an access token valid for 3600 seconds once the hosted services
        // are running.
        await Get<IOAuthSettingsService>().SetOAuthInfo(new OAuthInfo { AccessToken = "token", ExpiresIn = 3600 });
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        // Quartz keeps the host's logger factory in a static; the next host in this process makes its own.
        Quartz.Logging.LogProvider.SetCurrentLogProvider(null);
        // Clearing the pools releases pooled connections to the database under Root before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// A file-system storage on a new temp folder, listed by the back-end and taken into the cache.
    /// </summary>
    public async Task<(StorageDto Storage, string Path)> AddStorage(Action<StorageDto, string>? configure = null)
    {
        // Each storage gets its own folder under Root, named by a new GUID.
        var path = Directory.CreateDirectory(System.IO.Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        // The root folder id is this JSON, holding the computer name and the folder path, encoded
        // as Base64 in UTF-8.
        var folderId = JsonSerializer.Serialize(new { ComputerName = "PC", Path = path });
        var storage = new StorageDto
        {
            Id = Guid.NewGuid(),
            UserId = BackEnd.Profile.Id,
            Type = StorageType.FileSystem,
            RootFolder = new StorageInfoFolderDto { Name = "root", Id = Convert.ToBase64String(Encoding.UTF8.GetBytes(folderId)) }
        };
        // Runs before the storage is listed, so settings and folders made here already exist when
        // the cache first loads it.
        configure?.Invoke(storage, path);
        lock (BackEnd)
            BackEnd.Storages.Add(storage);
        // Forces the storages cache to fetch the list again, so the host knows the new storage
        // before the test goes on.
        await Get<IStoragesService>().GetStorages(refresh: true);
        return (storage, path);
    }

    public static async Task Until(Func<Task<bool>> condition)
    {
        // 150 checks at most, 200 ms apart: about 30 s, as the failure message says; the condition
        // is checked before each wait, so one that already holds returns at once.
        for (var i = 0; i < 150; i++)
        {
            if (await condition())
                return;
            await Task.Delay(200);
        }

        Assert.Fail("Condition not met in 30 s.");
    }

    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    /// <summary>
    /// Headers are CRLF-separated with an empty line before the body, and each call gets a new
    /// Message-ID.
    /// </summary>
    public static void WriteEml(string path, string subject, string body) => File.WriteAllText(path,
        $"From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: {subject}\r\nDate: Mon, 1 Jun 2026 10:00:00 +0000\r\n" +
        $"Message-ID: <{Guid.NewGuid():N}@example.com>\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n{body}\r\n");

    /// <summary>
    /// MsgReader writes no new messages, so the .msg is laid out with OpenMcdf, the compound-file
    /// library MsgReader reads it with: message class, subject, body, sender and one recipient.
    /// </summary>
    public static void WriteMsg(string path, string subject, string body)
    {
        // The compound file is written to path and disposed when the method returns.
        using var root = RootStorage.Create(path);
        static void Text(OpenMcdf.Storage storage, string tag, string value)
        {
            // Each text value becomes one stream named from its tag, holding the string as UTF-16
            // little-endian bytes.
            using var stream = storage.CreateStream($"__substg1.0_{tag}001F");
            stream.Write(Encoding.Unicode.GetBytes(value));
        }

        Text(root, "001A", "IPM.Note");
        Text(root, "0037", subject);
        Text(root, "1000", body);
        Text(root, "0C1A", "Ann");
        Text(root, "0C1F", "ann@example.com");
        using (var properties = root.CreateStream("__properties_version1.0"))
            properties.Write(new byte[32]);
        // The recipient's values go into a sub-storage of their own with its own zero-filled
        // properties stream.
        var recipient = root.CreateStorage("__recip_version1.0_#00000000");
        Text(recipient, "3001", "Bob");
        Text(recipient, "39FE", "bob@example.com");
        using (var properties = recipient.CreateStream("__properties_version1.0"))
            properties.Write(new byte[8]);
    }
}

public class ScanningTests(ApplicationHost host) : IClassFixture<ApplicationHost>
{
    /// <summary>
    /// A searcher is fetched from the factory on each use.
    /// </summary>
    private IFolderSearcher Folders => host.Get<ISearcherFactory>().GetFolderSearcher();
    private IMessageSearcher Messages => host.Get<ISearcherFactory>().GetMessageSearcher();

    private async Task Scan(Guid storageId, ScanMode scanMode, IndexingMode indexingMode)
    {
        // Scan can return while work continues, so the helper then waits until the storage leaves
        // the list of storages being scanned.
        var scanning = host.Get<IScanningService>();
        await scanning.Scan(new StorageScanKey(storageId, scanMode), ScanType.Manual, indexingMode, CancellationToken.None);
        await ApplicationHost.Until(async () => !(await scanning.GetScanningStorages()).Any(x => x.Id == storageId));
    }

    private async Task<string> Body(Guid storageId, string path) => (await Messages.GetMessage(storageId, path)).Body;

    [Fact]
    public async Task ScanIndexesFoldersAndMessagesFullyThenPartially()
    {
        // Layout: root/Inbox/report.MSG and root/Inbox/Projects/hello.EML, so three folders and
        // two messages are expected.
        var (storage, root) = await host.AddStorage();
        var projects = Directory.CreateDirectory(Path.Combine(root, "Inbox", "Projects")).FullName;
        // Extensions are matched in any case.
        var eml = Path.Combine(projects, "hello.EML");
        var msg = Path.Combine(root, "Inbox", "report.MSG");
        ApplicationHost.WriteEml(eml, "Hello", "first body");
        ApplicationHost.WriteMsg(msg, "Report", "msg body");

        // The folder scan runs before the message scan.
        await Scan(storage.Id, ScanMode.Folders, IndexingMode.Full);
        await Scan(storage.Id, ScanMode.Messages, IndexingMode.Full);

        // Messages may reach the index after the scan ends, so the count is polled before anything
        // is asserted.
        await ApplicationHost.Until(() => Messages.SearchAllByPathPrefix(storage.Id, root).Count() == 2);
        Assert.Equal(new[] { root, Path.Combine(root, "Inbox"), projects }.Order(),
            Folders.SearchAllByPathPrefix(storage.Id, root).Select(x => x.Path).Order());
        Assert.Contains("first body", await Body(storage.Id, eml));
        Assert.Contains("msg body", await Body(storage.Id, msg));
        Assert.Equal("Report", Messages.SearchByStorageIdAndPath(storage.Id, msg)!.MessageSubject);

        // A partial scan keeps what is indexed for a known path and adds new files; a full scan
        // parses every file again and drops the ones that are gone.
        ApplicationHost.WriteEml(eml, "Hello", "second body");
        ApplicationHost.WriteEml(Path.Combine(root, "new.eml"), "New", "new body");
        // Partial scan: hello.EML is known and keeps "first body", and new.eml makes three
        // messages.
        await Scan(storage.Id, ScanMode.Messages, IndexingMode.Partial);
        await ApplicationHost.Until(() => Messages.SearchAllByPathPrefix(storage.Id, root).Count() == 3);
        Assert.Contains("first body", await Body(storage.Id, eml));

        File.Delete(msg);
        // Full scan: report.MSG is gone, leaving two, and hello.EML is parsed again to "second
        // body".
        await Scan(storage.Id, ScanMode.Messages, IndexingMode.Full);
        await ApplicationHost.Until(() => Messages.SearchAllByPathPrefix(storage.Id, root).Count() == 2);
        Assert.Contains("second body", await Body(storage.Id, eml));
    }

    [Fact]
    public async Task ScanKeepsToTheFolderDepthAndSkipsUnreadableMessages()
    {
        // Depth 1 keeps root (depth 0) and A (depth 1) but not B (depth 2).
        var (storage, root) = await host.AddStorage((s, _) => s.FolderDepthToConsider = 1);
        var first = Directory.CreateDirectory(Path.Combine(root, "A")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(first, "B")).FullName;
        foreach (var folder in new[] { root, first, second })
            ApplicationHost.WriteEml(Path.Combine(folder, "m.eml"), "M", "body");
        // A file with the .msg extension that is not a compound file, placed in a folder that is
        // scanned.
        File.WriteAllText(Path.Combine(first, "broken.msg"), "not a compound file");

        await Scan(storage.Id, ScanMode.Folders, IndexingMode.Full);
        await Scan(storage.Id, ScanMode.Messages, IndexingMode.Full);

        // Exactly two messages: root/m.eml and A/m.eml; B/m.eml lies beyond the depth and
        // broken.msg is not indexed, while the scan still finishes.
        await ApplicationHost.Until(() => Messages.SearchAllByPathPrefix(storage.Id, root).Count() == 2);
        Assert.Equal(new[] { Path.Combine(root, "m.eml"), Path.Combine(first, "m.eml") }.Order(),
            Messages.SearchAllByPathPrefix(storage.Id, root).Select(x => x.Path).Order());
        Assert.Equal(new[] { root, first }.Order(), Folders.SearchAllByPathPrefix(storage.Id, root).Select(x => x.Path).Order());
    }

    [Fact]
    public async Task WatcherIndexesNewFoldersAndMessages()
    {
        var (storage, root) = await host.AddStorage();
        // Refreshing makes the watcher take in the storage just added; no scan runs in this test.
        await host.Get<IStorageWatcherService>().RefreshAsync();

        // The folder has to be indexed before the test writes a message into it.
        var folder = Directory.CreateDirectory(Path.Combine(root, "Watched")).FullName;
        await ApplicationHost.Until(() => Folders.SearchByStorageIdAndPath(storage.Id, folder) is not null);

        var eml = Path.Combine(folder, "arrived.eml");
        ApplicationHost.WriteEml(eml, "Arrived", "watched body");
        await ApplicationHost.Until(() => Messages.SearchByStorageIdAndPath(storage.Id, eml) is not null);
        Assert.Contains("watched body", await Body(storage.Id, eml));

        // A renamed folder takes the entries below it along; none stay under the old path.
        var sub = Directory.CreateDirectory(Path.Combine(folder, "Sub")).FullName;
        // Sub has to be indexed before the move so the rename has entries below it to carry along.
        await ApplicationHost.Until(() => Folders.SearchByStorageIdAndPath(storage.Id, sub) is not null);
        var renamed = Path.Combine(root, "Renamed");
        Directory.Move(folder, renamed);
        await ApplicationHost.Until(() => Messages.SearchByStorageIdAndPath(storage.Id, Path.Combine(renamed, "arrived.eml")) is not null);
        // The folder index must end up holding only Renamed and Renamed/Sub, with no entry left
        // under Watched.
        await ApplicationHost.Until(() => Folders.SearchAllByPathPrefix(storage.Id, root).Select(x => x.Path).Order()
            .SequenceEqual(new[] { renamed, Path.Combine(renamed, "Sub") }.Order()));
    }

    [Fact]
    public async Task WatcherRetriesMessagesStillHeldByTheirWriter()
    {
        var (storage, root) = await host.AddStorage();
        await host.Get<IStorageWatcherService>().RefreshAsync();

        // Each message is held open while the watcher first reads it, so it is indexed on a
        // retry; the second arrives after the first one's retry has run.
        foreach (var name in new[] { "first.eml", "second.eml" })
        {
            // Written to a temp file first, so the exclusive stream below can copy its bytes in
            // one write.
            var draft = Path.GetTempFileName();
            ApplicationHost.WriteEml(draft, name, "held body");
            var eml = Path.Combine(root, name);
            // CreateNew with FileShare.None keeps others from opening the file for the two seconds
            // it stays open, so the watcher's first read fails.
            await using (var writer = new FileStream(eml, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await writer.WriteAsync(await File.ReadAllBytesAsync(draft));
                await Task.Delay(TimeSpan.FromSeconds(2));
            }

            File.Delete(draft);
            // The next file is written only after this one is indexed.
            await ApplicationHost.Until(() => Messages.SearchByStorageIdAndPath(storage.Id, eml) is not null);
        }
    }

    [Fact]
    public async Task ScheduledFolderIndexJobRuns()
    {
        string scheduled = null!;
        var (storage, _) = await host.AddStorage((s, path) =>
        {
            // Created before the storage is listed, so the scheduled folder job has a folder to
            // find.
            scheduled = Directory.CreateDirectory(Path.Combine(path, "Scheduled")).FullName;
            s.FoldersIndexingIsEnable = true;
            s.FoldersIndexingInterval = TimeSpan.FromSeconds(2);
            // A start time later today still runs on its grid within one interval, not at the start.
            s.FoldersIndexingScanStartTime = new TimeOnly(23, 59, 59);
        });

        // Found only through the scheduled job, since this test runs no manual scan.
        await ApplicationHost.Until(() => Folders.SearchByStorageIdAndPath(storage.Id, scheduled) is not null);
        await ApplicationHost.Until(() =>
        {
            lock (host.BackEnd)
                return host.BackEnd.Updates.Any(x => x.StorageId == storage.Id && x.FoldersIndexingLastSuccessfulScanAt is not null);
        });

        lock (host.BackEnd)
            host.BackEnd.Storages.Remove(storage);
        await host.Get<IStoragesService>().GetStorages(refresh: true);
    }

    [Fact]
    public async Task RetentionJobDeletesEventsOlderThanTheUsersOption()
    {
        // One month: the event two months old is past retention and the one created now is not.
        host.BackEnd.RetentionMonths = 1;
        var repository = host.Get<ISyncMessageEventRepository>();
        var user = Guid.NewGuid();
        foreach (var createAt in new[] { DateTime.UtcNow.AddMonths(-2), DateTime.UtcNow })
        {
            await repository.InsertAsync(new SyncMessageEvent(Guid.NewGuid(), user, Guid.NewGuid(), SyncEventStatus.Success, "m", "s", TypeUploader.Manual)
            {
                Destination = "/mail",
                CreateAt = createAt
            });
        }

        var scheduler = await host.Get<ISchedulerFactory>().GetScheduler();
        // Fired by its job key instead of waiting for the schedule.
        await scheduler.TriggerJob(new JobKey("SyncMessageEventsRetentionCleanupJob", "sync-message-events-retention"));

        // Exactly one event is expected to remain for this user.
        await ApplicationHost.Until(async () => (await repository.GetAllAsync(new GetRecentEventsDto { UserIds = [user] })).Count == 1);
        // The remaining event must be the one created now, not the one from two months back.
        Assert.True((await repository.GetAllAsync(new GetRecentEventsDto { UserIds = [user] }))[0].CreateAt > DateTime.UtcNow.AddDays(-1));
    }
}
