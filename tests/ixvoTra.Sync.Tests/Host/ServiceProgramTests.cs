/*
 * Drives the started service program over gRPC through its ConfigurationDistributor client, the
 * same way a desktop in client mode does. The Collection attribute puts the class in the
 * ServiceProgram collection, so its tests get the one fixture instance passed in through the
 * primary constructor. The fixture supplies the client, the raw channel, fresh OAuth info and a
 * scanned storage. Each test follows one path through the service: instance identity and
 * reflection, sign-in hand-over followed by storages and profile, counting, searching and reading
 * a scanned storage, and reading a folder's access list.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Reflection.V1Alpha;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Contracts.Extensions;
using Xunit;

namespace ixvoTra.Sync.Tests.Host;

/// <summary>
/// The service program as it starts, called through ConfigurationDistributorClient as the desktop
/// in client mode calls it.
/// </summary>
[Collection(nameof(ServiceProgram))]
public class ServiceProgramTests(ServiceProgram program)
{
    /// <summary>
    /// Every test calls the service through the fixture's client rather than building its own.
    /// </summary>
    private ConfigurationDistributor.ConfigurationDistributorClient Client => program.Client;

    [Fact]
    public async Task AnswersInstanceIdAndReflectionListsTheService()
    {
        // The id comes back as a string, and Guid.Parse throws on any other text, which fails the
        // test before the asserts run.
        var instanceId = Guid.Parse((await Client.GetInstanceIdAsync(new Empty())).Value);
        Assert.NotEqual(Guid.Empty, instanceId);
        // The short id must be a prefix of the full id in its 32-digit "N" form (no hyphens),
        // compared ignoring case.
        Assert.StartsWith((await Client.GetShortInstanceIdAsStringAsync(new Empty())).Value, instanceId.ToString("N"),
            StringComparison.OrdinalIgnoreCase);

        // Server reflection is a bidirectional stream: one ListServices request is written and the
        // request side is completed before the first response is read.
        using var call = new ServerReflection.ServerReflectionClient(program.Channel).ServerReflectionInfo();
        await call.RequestStream.WriteAsync(new ServerReflectionRequest { ListServices = "" });
        await call.RequestStream.CompleteAsync();
        // MoveNext must return true, meaning the server sent a response; Current is only valid
        // after that.
        Assert.True(await call.ResponseStream.MoveNext(CancellationToken.None));
        // The service is listed under its package-qualified proto name.
        Assert.Contains("ixvotra.ConfigurationDistributor",
            call.ResponseStream.Current.ListServicesResponse.Service.Select(s => s.Name));
    }

    [Fact]
    public async Task SignInHandedOverThenStoragesAndProfileComeFromTheBackEnd()
    {
        // The OAuth info is handed over in its proto form, and the service must then return the
        // same access token.
        var info = await program.NewOAuthInfo();
        await Client.SetOAuthInfoAsync(info.ToProto());
        Assert.Equal(info.AccessToken, (await Client.GetAccessTokenAsync(new AccessTokenRequestProto())).AccessToken);

        // With Refresh set, the fixture's storage must appear in the returned list, compared by
        // its string id.
        var (storageId, _) = await program.Storage();
        var storages = await Client.GetStoragesAsync(new GetStoragesRequestProto { Refresh = true });
        Assert.Contains(storages.StoragesList, s => s.Id == storageId.ToString());
        var profile = await Client.GetUserProfileAsync(new GetUserProfileProto { RefreshCache = true });
        Assert.Equal("owner@example.test", profile.Email);
        Assert.True(profile.ExtraProperties.Permissions.StorageCreate);
    }

    [Fact]
    public async Task ScannedStorageIsCountedSearchedAndReadable()
    {
        var (storageId, path) = await program.Storage();

        // Single() fails unless exactly one count item comes back for each kind; the scanned tree
        // must hold four folders and one message.
        var counts = await Client.GetIndexCountsAsync(new IndexCountRequestProto { StoragesId = { storageId.ToString() } });
        Assert.Equal(4, counts.FolderCounts.Items.Single().IndexCount);
        Assert.Equal(1, counts.MessageCounts.Items.Single().IndexCount);

        // The folder search must return only Projects/Alpha, whose expected path is built with the
        // platform separator under the storage root.
        var folders = await Client.SearchFoldersByQueryAsync(new FolderSearchQueryInputProto { Query = "Alpha" });
        Assert.Equal(Path.Combine(path, "Projects", "Alpha"), Assert.Single(folders.Items).Path);

        // The message search is limited to this storage and must find exactly offer.eml under
        // Projects, with the subject taken from the message.
        var messages = await Client.SearchMessagesByQueryAsync(new MessageSearchQueryRequestProto
            { StorageIdList = { storageId.ToString() }, Text = "quarterly" });
        var message = Assert.Single(messages.Items);
        Assert.Equal(Path.Combine(path, "Projects", "offer.eml"), message.Path);
        Assert.Equal("Quarterly offer", message.MessageSubject);

        // The body is fetched using the path the search returned, so the search and the read must
        // agree on path format.
        var body = await Client.GetMessageAsync(new GetMessageRequestProto { StorageId = storageId.ToString(), Path = message.Path });
        Assert.Contains("The quarterly offer is attached.", body.Body);
    }

    [Fact]
    public async Task ReadAclOfAFolderIsUnrestrictedOffWindows()
    {
        var (_, path) = await program.Storage();
        var acl = await Client.ReadAclAsync(new ReadAclProto { Path = path });
        // On Windows the everyone flag depends on the real folder rights and is not checked; on
        // every platform the error list must be empty.
        if (!OperatingSystem.IsWindows())
            Assert.True(acl.IsAvailableToEveryone);
        Assert.Empty(acl.Errors);
    }
}
