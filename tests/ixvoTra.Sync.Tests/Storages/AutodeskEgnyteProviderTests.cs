/*
 * Runs the Autodesk and Egnyte storage providers against a FakeApi that serves canned JSON or
 * status codes per method-and-path route and records each request. The Autodesk test checks how
 * folder contents map to entries and base64 item ids. The Egnyte tests cover listing, stripping
 * emoji from created and uploaded paths, and merging view permissions from users, group members
 * and administrators.
 */
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Storages.Providers.Autodesk;
using ixvoTra.Sync.Storages.Providers.Egnyte;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ixvoTra.Sync.Tests.Storages;

public class AutodeskEgnyteProviderTests
{
    private const string Endpoint = "https://x.egnyte.com";
    /// <summary>
    /// xUnit creates a new class instance for each test, so the routes set in one test never reach
    /// another.
    /// </summary>
    private readonly FakeApi _api = new();

    /// <summary>
    /// A new provider is built on each call, but all of them share _api, so requests from several
    /// calls end up in one list.
    /// </summary>
    private EgnyteStorageProvider Egnyte() => new(NullLogger<EgnyteStorageProvider>.Instance, _api.Client<IEgnyteClient>(Endpoint));

    [Fact]
    public async Task AutodeskFolderListingEncodesFoldersFilesAndVersions()
    {
        // Folder f1 holds a named folder, an item, a version that points to item i2, and a folder
        // with no name.
        _api.Json["GET /data/v1/projects/b.p/folders/f1/contents"] = """
            {"data":[
              {"type":"folders","id":"f2","attributes":{"name":"Sub","createTime":"2024-01-02T00:00:00Z"},"links":{"webView":{"href":"https://acc/f2"}}},
              {"type":"items","id":"i1","attributes":{"displayName":"m.eml"}},
              {"type":"versions","id":"v1","attributes":{"displayName":"n.eml"},"relationships":{"item":{"data":{"type":"items","id":"i2"}}}},
              {"type":"folders","id":"f3","attributes":{}}]}
            """;
        // The listed root is folder f1 in project b.p of hub b.h; its string form becomes the
        // descriptor's item id.
        var folder = new AutodeskId { HubId = "b.h", ProjectsId = "b.p", FolderId = "f1", Type = AutodeskItemType.Folders, ProjectType = "ACC" };
        var provider = new AutodeskStorageProvider(_api.Client<IAutodeskClient>("https://developer.api.autodesk.com/"), NullLogger<AutodeskStorageProvider>.Instance);

        var entries = await provider.EnumerateItems(new StorageDescriptor(Guid.NewGuid(), StorageType.Autodesk, folder.ToString(), "t")).ToListAsync();

        // The nameless folder is left out.
        Assert.Equal(["Sub", "m.eml", "n.eml"], entries.Select(x => x.Name));
        // Only the folder is a directory; the item and the version become file entries.
        Assert.Equal([true, false], entries.Take(2).Select(x => x.IsDirectory));
        // The child's base64 id keeps the hub, project and project type of the parent and takes
        // its own folder id, f2.
        var sub = AutodeskId.FromBase64(entries[0].ItemId)!;
        Assert.Equal(("b.h", "b.p", "f2", AutodeskItemType.Folders, "ACC"), (sub.HubId, sub.ProjectsId, sub.FolderId, sub.Type, sub.ProjectType));
        // CreatedAt holds the UTC ticks of createTime.
        Assert.Equal(new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc).Ticks, entries[0].CreatedAt);
        Assert.Equal("https://acc/f2", entries[0].WebUrl);
        // The version entry is identified by its owning item, i2, not by its own id v1.
        Assert.Equal(["i1", "i2"], entries.Skip(1).Select(x => AutodeskItemId.FromBase64(x.ItemId)!.ItemId));
    }

    [Fact]
    public async Task EgnyteListingEncodesPathsAndMarksTopFoldersReadOnly()
    {
        // With a null item id, the listing starts at the root, which holds only the Shared folder.
        _api.Json["GET /pubapi/v1/fs"] = """{"name":"/","path":"/","is_folder":true,"folders":[{"name":"Shared","path":"/Shared","folder_id":"r1","is_folder":true}]}""";
        _api.Json["GET /pubapi/v1/fs/ids/folder/r1"] = """
            {"name":"Shared","path":"/Shared","folder_id":"r1","is_folder":true,
             "folders":[{"name":"Team","path":"/Shared/Team","folder_id":"t1","is_folder":true}],
             "files":[{"name":"m.eml","path":"/Shared/m.eml","is_folder":false,"uploaded":1700000000000}]}
            """;
        var root = new StorageDescriptor(Guid.NewGuid(), StorageType.Egnyte, null, "t", Endpoint);

        // SingleAsync fails unless the root yields exactly one entry; that entry's id then becomes
        // the item id for listing its children, files included.
        var top = await Egnyte().EnumerateItems(root).SingleAsync();
        var children = await Egnyte().EnumerateItems(root.WithItemId(top.ItemId), onlyFolders: false).ToListAsync();

        // A folder directly under the root is read-only, while Team, one level deeper, is not.
        Assert.True(top.IsReadOnly);
        Assert.Equal(["Team", "m.eml"], children.Select(x => x.Name));
        // Entry paths drop the leading slash and use backslashes, whereas the Egnyte id keeps the
        // API's slash path.
        Assert.Equal([@"Shared\Team", @"Shared\m.eml"], children.Select(x => x.Path));
        Assert.False(children[0].IsReadOnly);
        Assert.Equal(("t1", "/Shared/Team"), (EgnyteItemId.FromBase64(children[0].ItemId)!.FolderId, EgnyteItemId.FromBase64(children[0].ItemId)!.Path));
        // The uploaded value, in milliseconds, is passed through as CreatedAt without change.
        Assert.Equal(1700000000000, children[1].CreatedAt);
    }

    [Fact]
    public async Task EgnyteCreatedFoldersAndUploadsDropEmojiFromThePath()
    {
        // The checked POST routes carry no emoji, even though the folder and file names passed in
        // below contain them.
        _api.Json["POST /pubapi/v1/fs/Shared/Team"] = """{"name":"Team","path":"/Shared/Team","folder_id":"t1","is_folder":true}""";
        _api.Status["POST /pubapi/v1/fs-content/Shared/Team/m.eml"] = System.Net.HttpStatusCode.OK;
        var shared = new StorageDescriptor(Guid.NewGuid(), StorageType.Egnyte, new EgnyteItemId("r1", "/Shared").ToString(), "t", Endpoint);

        // Looking up Team with a folder emoji under Shared, with creation allowed, must yield one
        // segment.
        Assert.Single(await Egnyte().FindPathSegments(shared, "Team\U0001F4C1", createIfNotExists: true));
        await Egnyte().UploadFileAsync(shared.WithItemId(new EgnyteItemId("t1", "/Shared/Team\U0001F4C1").ToString()), new MemoryStream([1]), "m\U0001F4E7.eml", CancellationToken.None);

        // Exactly these two POSTs must be made, in this order: the folder creation, then the file
        // content.
        Assert.Equal(["POST /pubapi/v1/fs/Shared/Team", "POST /pubapi/v1/fs-content/Shared/Team/m.eml"],
            _api.Requests.Select(x => x.Route).Where(x => x.StartsWith("POST")));
    }

    [Fact]
    public async Task EgnyteViewPermissionsMergeUsersGroupMembersAndAdministrators()
    {
        var finance = Guid.NewGuid();
        // Users 1 to 4, where adm is an admin and eve has no grant on Team.
        _api.Json["GET /pubapi/v2/users"] = """
            {"resources":[{"id":1,"userName":"ann","email":"ann@x","userType":"standard"},
                          {"id":2,"userName":"adm","email":"adm@x","userType":"admin"},
                          {"id":3,"userName":"bob","email":"bob@x","userType":"power"},
                          {"id":4,"userName":"eve","email":"eve@x","userType":"standard"}]}
            """;
        _api.Json["GET /pubapi/v2/groups"] = $$"""{"resources":[{"id":"{{finance}}","displayName":"Finance"}]}""";
        _api.Json[$"GET /pubapi/v2/groups/{finance}"] = $$"""{"id":"{{finance}}","displayName":"Finance","members":[{"username":"bob"},{"username":"ann"}]}""";
        // Team grants ann Editor directly, Finance Viewer, and All Administrators Full.
        _api.Json["GET /pubapi/v2/perms/Shared/Team"] = """{"userPerms":{"ann":"Editor"},"groupPerms":{"Finance":"Viewer","All Administrators":"Full"}}""";
        var team = new EgnyteItemId("t1", "/Shared/Team").ToString();

        var acl = await Egnyte().GetUsersWithViewPermissionAsync(new StorageDescriptor(Guid.NewGuid(), StorageType.Egnyte, team, "t", Endpoint), "profile");

        // ann gets access directly, bob through Finance and adm as an administrator; eve is left
        // out.
        Assert.Equal(["1", "2", "3"], acl.IdentityIds.Order());
        // ann is also a Finance member, so her direct Editor level and her group Viewer level are
        // merged on one identity.
        Assert.Equal(["Editor", "Viewer"], acl.Identities.Single(x => x.Id == "1").PermissionLevels.Order());
        // The group member record holds only a username, so bob's email comes from the user list.
        Assert.Equal("bob@x", acl.Identities.Single(x => x.Id == "3").Email);
    }
}
