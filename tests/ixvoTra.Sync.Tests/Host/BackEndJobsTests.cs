using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Tests.Application;
using Xunit;

namespace ixvoTra.Sync.Tests.Host;

/// <summary>
/// The back-end connection, its hub commands and sign-in with refresh: the service program
/// connected to the back-end stand-in, which sends it the back-end's hub commands for the
/// file-system storage.
/// </summary>
[Collection(nameof(ServiceProgram))]
public class BackEndJobsTests(ServiceProgram program)
{
    /// <summary>
    /// Access list sent as the requestor's acl by the folder and search hub calls; all of those
    /// calls share this one array.
    /// </summary>
    private static readonly string[] Acl = ["S-1-5-21-1000"];

    /// <summary>
    /// The instance id comes back as a string and is parsed, so an answer that is not a Guid throws
    /// FormatException here rather than failing an assertion.
    /// </summary>
    private async Task<Guid> InstanceId() => Guid.Parse((await program.Client.GetInstanceIdAsync(new Empty())).Value);

    /// <summary>
    /// Builds the storageSearchScopes argument for the search hub commands: one scope with the
    /// shared storage and this program's instance, and ignoreAcl false.
    /// </summary>
    private object Scope(Guid storageId, Guid instanceId) =>
        new[] { new { storageId, ignoreAcl = false, syncInstanceId = instanceId } };

    /// <summary>
    /// Query taken by the message-reading hub commands: the shared storage, the full path of
    /// Projects/offer.eml and storageType 4. fileName names an attachment and stays null for
    /// commands that read the whole message.
    /// </summary>
    private async Task<object> MessageQuery(string? fileName = null)
    {
        var (storageId, path) = await program.Storage();
        return new { storageId, path = Path.Combine(path, "Projects", "offer.eml"), storageType = 4, fileName };
    }

    [Fact]
    public async Task ConnectsWithTokenAndInstanceIdAndReportsScans()
    {
        var instanceId = await InstanceId();
        await ApplicationHost.Until(async () => (await program.Events("Connected")).Any(e =>
            e.GetProperty("instanceId").GetGuid() == instanceId && e.GetProperty("userId").GetGuid() == program.UserId));
        Assert.Equal(ConnectionStateEnumProto.Connected, (await program.Client.GetConnectionStateAsync(new Empty())).ConnectionState);

        var (storageId, _) = await program.Storage();
        // Scan events are filtered to the shared storage because other storages created in this
        // collection also report scans.
        bool Reported(JsonElement e) => e.GetProperty("data").GetProperty("storageId").GetGuid() == storageId;
        // The test waits for the stop event first and then reads the start event with First. It
        // relies on Started already being recorded by the time Stopped is.
        await ApplicationHost.Until(async () => (await program.Events("OnStorageScanStopped")).Any(Reported));
        var started = (await program.Events("OnStorageScanStarted")).First(Reported);
        Assert.Equal(program.UserId, started.GetProperty("data").GetProperty("userId").GetGuid());
    }

    [Fact]
    public async Task FoldersAndMessagesAreListedSearchedAndRead()
    {
        var (storageId, path) = await program.Storage();
        var instanceId = await InstanceId();
        var requestor = new { acl = Acl };

        // The query is the storage path followed by "|0". The expected answer is the two direct
        // subfolders in order, Archive before Projects, without the nested Projects/Alpha.
        var folders = await program.Hub("GetFolders", new { value = new { query = path + "|0", ignoreAcl = false }, requestor });
        Assert.Equal([Path.Combine(path, "Archive"), Path.Combine(path, "Projects")],
            folders.GetProperty("items").EnumerateArray().Select(i => i.GetString()));
        Assert.False(folders.GetProperty("hasMore").GetBoolean());

        // Only Projects/Alpha has Alpha in its name, so exactly one destination is expected.
        var destinations = await program.Hub("SearchDestinations",
            new { value = new { storageSearchScopes = Scope(storageId, instanceId), query = "Alpha" }, requestor });
        Assert.Equal(Path.Combine(path, "Projects", "Alpha"), Assert.Single(destinations.EnumerateArray()).GetProperty("path").GetString());

        // Text search over the indexed messages; only offer.eml contains "quarterly".
        var messages = await program.Hub("SearchMessages",
            new { value = new { storageSearchScopes = Scope(storageId, instanceId), text = "quarterly" }, requestor });
        var found = Assert.Single(messages.GetProperty("messages").EnumerateArray());
        Assert.Equal("Quarterly offer", found.GetProperty("subject").GetString());

        // The same query is sent to three commands: one for the body, one for printing, and one
        // for the raw file.
        var query = await MessageQuery();
        Assert.Contains("The quarterly offer is attached.", (await program.Hub("GetMessage", query)).GetProperty("body").GetString());
        Assert.Contains("The quarterly offer is attached.", (await program.Hub("GetMessageForPrint", query)).GetProperty("body").GetString());
        var content = await program.Hub("DownloadMessageContent", query);
        // The content is base64 in the JSON. Decoded as UTF-8 it must equal Eml exactly, so the
        // stored file has to come back byte for byte.
        Assert.Equal(ServiceProgram.Eml, Encoding.UTF8.GetString(content.GetProperty("contentBytes").GetBytesFromBase64()));
    }

    [Fact]
    public async Task AttachmentsAreReadWholeAndInChunks()
    {
        // TrimEnd drops any line break that ends the attachment part in Eml, so the check does not
        // depend on whether the program keeps it.
        var file = await program.Hub("GetAttachmentFile", await MessageQuery("prices.txt"));
        Assert.Equal("widget 42", Encoding.UTF8.GetString(file.GetProperty("contentBytes").GetBytesFromBase64()).TrimEnd());

        // Two ways of starting a transfer are checked: all attachments of the message, or one
        // attachment by name. Both must give the same shape, and each loop pass gets its own
        // transferId.
        foreach (var (method, query) in new[] { ("GetMessageAttachments", await MessageQuery()), ("PrepareMessageAttachment", await MessageQuery("prices.txt")) })
        {
            var transfer = await program.Hub(method, query);
            // An empty errorCodes array is what marks the transfer as started.
            Assert.Empty(transfer.GetProperty("errorCodes").EnumerateArray());
            var value = transfer.GetProperty("value");
            var attachment = Assert.Single(value.GetProperty("attachments").EnumerateArray());
            Assert.Equal("prices.txt", attachment.GetProperty("fileName").GetString());
            // Chunk 0 of attachment 0. The assertion below expects the whole attachment in that
            // single chunk.
            var chunkQuery = new { transferId = value.GetProperty("transferId").GetGuid(), attachmentIndex = 0, chunkIndex = 0 };
            var chunk = await program.Hub("GetMessageAttachmentChunk", chunkQuery);
            Assert.Equal("widget 42", Encoding.UTF8.GetString(chunk.GetProperty("value").GetBytesFromBase64()).TrimEnd());

            // After the release, the same chunk query must fail with the expired-transfer code.
            await program.Send("ReleaseMessageAttachments", chunkQuery.transferId);
            Assert.Equal("Sync:Client:AttachmentTransferExpired",
                (await program.Hub("GetMessageAttachmentChunk", chunkQuery)).GetProperty("errorCodes")[0].GetString());
        }
    }

    [Fact]
    public async Task LogIsDownloadedAndOpenFolderLogged()
    {
        var (_, path) = await program.Storage();
        // OpenFolder returns nothing; its only visible effect is the log entry checked below.
        await program.Send("OpenFolder", path);

        // The log file name is expected to start with the service's assembly name.
        var name = (await program.Hub("GetLogFileName")).GetString()!;
        Assert.StartsWith("ixvoTra.Sync.Service", name);
        // The log is read repeatedly until DownloadLog names the same file GetLogFileName reported
        // and its text contains the quoted storage path. The OpenFolder entry may not be written
        // right away.
        await ApplicationHost.Until(async () =>
        {
            var log = await program.Hub("DownloadLog");
            return log.GetProperty("fileName").GetString() == name
                   && Encoding.UTF8.GetString(log.GetProperty("contentBytes").GetBytesFromBase64()).Contains($"\"{path}\"");
        });
    }

    [Fact]
    public async Task SyncEventsAreQueried()
    {
        // SeededEvent was written to the database before the program started, so the program must
        // serve it from its own store.
        var seeded = program.SeededEvent;
        var all = await program.Hub("GetSyncMessageEvents", new { userIds = new[] { program.UserId } });
        Assert.Equal(seeded.Id, Assert.Single(all.EnumerateArray()).GetProperty("id").GetGuid());

        // snapshotTime is set a minute ahead so the seeded event, created before the program
        // started, is not later than it.
        var page = await program.Hub("GetSyncMessageEventsPage", new { userIds = new[] { program.UserId }, snapshotTime = DateTime.UtcNow.AddMinutes(1) });
        Assert.Equal("Filed offer", Assert.Single(page.EnumerateArray()).GetProperty("messageSubject").GetString());
        // An unknown user id must give an empty list, which shows the userIds filter is applied.
        Assert.Empty((await program.Hub("GetSyncMessageEvents", new { userIds = new[] { Guid.NewGuid() } })).EnumerateArray());

        // todayCount is 1 because the seeded event's CreateAt is the current UTC time, taken
        // during setup.
        var statistics = await program.Hub("GetStatisticsForEvents", new { userIds = new[] { program.UserId }, today = DateTime.UtcNow });
        Assert.Equal(1, statistics.GetProperty("todayCount").GetInt32());
    }

    [Fact]
    public async Task ReindexPathScansTheFolderAndReportsItsState()
    {
        var (storageId, path) = await program.Storage();
        // A path outside the storage gives InvalidPath, and a random storage id gives
        // InvalidStorageId. Neither starts a scan.
        Assert.Equal("InvalidPath", (await program.Hub("ReindexPath", new { path = Path.GetTempPath(), storageId })).GetProperty("status").GetString());
        Assert.Equal("InvalidStorageId", (await program.Hub("ReindexPath", new { path, storageId = Guid.NewGuid() })).GetProperty("status").GetString());

        // A message added since the scan is found once its folder is reindexed.
        var projects = Path.Combine(path, "Projects");
        // A second message with its own subject and body, so the search below can tell it apart
        // from offer.eml.
        await File.WriteAllTextAsync(Path.Combine(projects, "later.eml"), ServiceProgram.Eml.Replace("Quarterly offer", "Later note").Replace("The quarterly offer is attached.", "Sent later."));
        // The stop events are counted before the reindex so that the wait below needs exactly one
        // more.
        var stopped = (await program.Events("OnStorageScanStopped")).Count;
        Assert.Equal("Started", (await program.Hub("ReindexPath", new { path = projects, storageId })).GetProperty("status").GetString());
        // Both conditions must hold: the storage no longer reports scanning, and the new stop
        // event has been recorded.
        await ApplicationHost.Until(async () => !(await program.Hub("GetStorageScanningState", storageId)).GetBoolean());
        await ApplicationHost.Until(async () => (await program.Events("OnStorageScanStopped")).Count == stopped + 1);

        // The index is searched over gRPC until exactly one message matches "later".
        await ApplicationHost.Until(async () => (await program.Client.SearchMessagesByQueryAsync(new MessageSearchQueryRequestProto
            { StorageIdList = { storageId.ToString() }, Text = "later" })).Items.Count == 1);
        // The query leaves out storageType; the path and storage id are enough to read the new
        // file.
        Assert.Contains("Sent later.", (await program.Hub("GetMessage", new { storageId, path = Path.Combine(projects, "later.eml") })).GetProperty("body").GetString());
    }

    [Fact]
    public async Task RefreshStoragesReachesTheClientWhichReloadsTheCache()
    {
        // The shared storage must exist before the cache comparisons below.
        await program.Storage();
        using var stream = program.Client.SubscribeStoragesRefreshed(new Empty());
        // MoveNext is started before the refresh is sent, so the pushed message cannot arrive
        // before anyone is reading the stream.
        var next = stream.ResponseStream.MoveNext(CancellationToken.None);

        // Another program of the user creates a storage of a folder here on the back-end.
        var other = Directory.CreateDirectory(Path.Combine(program.Root, "Other")).FullName;
        var token = (await program.NewOAuthInfo()).AccessToken;
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/app/file-system-storage")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            Content = JsonContent.Create(new { computerName = Environment.MachineName, path = other })
        };
        // The storage is created directly on the back-end, so the program learns of it only
        // through RefreshStorages.
        var created = await (await program.StandIn.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var id = created.GetProperty("id").GetString();
        // Before the refresh, the program's cached list must not have the new storage.
        Assert.DoesNotContain((await program.Client.GetStoragesAsync(new GetStoragesRequestProto())).StoragesList, s => s.Id == id);

        // RefreshStorages and OnIntegrationLocked need no answer; the refresh is pushed to the client.
        await program.Send("OnIntegrationLocked", new { integrationType = 5 });
        await program.Send("RefreshStorages");
        // Waits at most 30 seconds. A false result, meaning the stream ended without a message,
        // fails the test.
        Assert.True(await next.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(stream.ResponseStream.Current.Refresh);
        // The program's own cache is reloaded before the signal, so the back-end's commands find the storage.
        Assert.Equal("Started", (await program.Hub("ReindexPath", new { path = other, storageId = id })).GetProperty("status").GetString());
        await ApplicationHost.Until(async () => !(await program.Hub("GetStorageScanningState", id)).GetBoolean());
        await ApplicationHost.Until(async () => (await program.Events("OnStorageScanStopped"))
            .Any(e => e.GetProperty("data").GetProperty("storageId").GetString() == id));
        // The Refresh flag taken from the stream (true) is passed back, and then a plain request
        // without refresh must also list the storage. That shows the cache itself was reloaded.
        Assert.Contains((await program.Client.GetStoragesAsync(new GetStoragesRequestProto { Refresh = stream.ResponseStream.Current.Refresh })).StoragesList, s => s.Id == id);
        Assert.Contains((await program.Client.GetStoragesAsync(new GetStoragesRequestProto())).StoragesList, s => s.Id == id);
    }

    [Fact]
    public async Task ExpiredSignInIsRefreshedThroughTheTokenEndpoint()
    {
        var info = await program.NewOAuthInfo();
        // With ExpiresIn of 1 second and CreationTime a minute in the past, the stored token is
        // already expired when it is set.
        info.ExpiresIn = 1;
        info.CreationTime = DateTimeOffset.Now.AddMinutes(-1);
        await program.Client.SetOAuthInfoAsync(info.ToProto());

        var refreshed = (await program.Client.GetAccessTokenAsync(new AccessTokenRequestProto())).AccessToken;
        Assert.False(string.IsNullOrEmpty(refreshed));
        Assert.NotEqual(info.AccessToken, refreshed);
        // A second call must return the same refreshed token, so the refresh was stored and is not
        // repeated.
        Assert.Equal(refreshed, (await program.Client.GetAccessTokenAsync(new AccessTokenRequestProto())).AccessToken);
        // RefreshCache forces a fresh profile read, which only succeeds if the refreshed token is
        // accepted.
        Assert.Equal("owner@example.test", (await program.Client.GetUserProfileAsync(new GetUserProfileProto { RefreshCache = true })).Email);
    }
}
