/*
 * Runs the SharePoint and OneDrive for Business providers against a FakeApi that serves canned
 * SharePoint v2.0, Graph and SharePoint REST responses and records each request. ServeDrive sets
 * up one site with drive d1, whose root listing spans two pages and whose folder A holds one file;
 * the walk, OneDrive and path-segment tests build on it. Other tests check the upload route and
 * body, how view permissions expand Graph groups and site groups into user ids, and how an
 * everyone claim or a forbidden response changes the result.
 */
using System.Net;
using ixvoTra.Sync.Shared.HttpClients;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.HttpClients;
using ixvoTra.Sync.Storages.Providers.OneDriveForBusiness;
using ixvoTra.Sync.Storages.Providers.SharePoint;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ixvoTra.Sync.Tests.Storages;

public class SharePointStorageProviderTests
{
    /// <summary>
    /// A composite site id, also used as the domain of every SharePointItemId built here.
    /// </summary>
    private const string Site = "t.sharepoint.com,s1,w1";
    private const string DriveUrl = "https://t.sharepoint.com/sites/Team/Shared%20Documents";
    /// <summary>
    /// A tenant group id that appears inside a site-group login name and is then expanded through
    /// Graph.
    /// </summary>
    private const string Group = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    private readonly FakeApi _api = new();

    /// <summary>
    /// A site-type id for Site, used as the starting point of site walks and path lookups.
    /// </summary>
    private static string SiteId => new SharePointItemId(Site, Site, "sites/Team", null, null, SharePointTypeItem.Site).ToString();

    /// <summary>
    /// A folder-type id in drive d1 of the same site.
    /// </summary>
    private static string FolderId(string id) => new SharePointItemId(id, Site, "sites/Team", null, "d1", SharePointTypeItem.Folder).ToString();

    private static StorageDescriptor Descriptor(string itemId) => new(Guid.NewGuid(), StorageType.SharePoint, itemId, "token", "https://t.sharepoint.com");

    private SharePointStorageProvider Provider() => new(
        _api.Client<ISharePointClient>("https://t.sharepoint.com/"),
        _api.Client<IGraphSharedClient>("https://graph.microsoft.com/"),
        NullLogger<SharePointStorageProvider>.Instance);

    private void ServeDrive()
    {
        // The site lists a single drive, d1, whose web URL is the document library.
        _api.Json[$"GET /_api/v2.0/sites/{Site}/drives"] = $$$"""{"value":[{"id":"d1","name":"Documents","webUrl":"{{{DriveUrl}}}"}]}""";
        _api.Json["GET /_api/v2.0/drives/d1"] = $$$"""{"id":"d1","name":"Documents","webUrl":"{{{DriveUrl}}}"}""";
        // The root's first page holds folder A and file x.eml, and its @odata.nextLink must be
        // followed to reach the second page.
        _api.Json["GET /_api/v2.0/drives/d1/root/children?$expand=listItem"] = $$$"""
            {"value":[{"id":"f1","name":"A","webUrl":"{{{DriveUrl}}}/A","folder":{}},{"id":"m1","name":"x.eml","webUrl":"{{{DriveUrl}}}/x.eml"}],
             "@odata.nextLink":"https://t.sharepoint.com/_api/v2.0/drives/d1/root/children?$skiptoken=2"}
            """;
        // The second page holds the Skip folder, whose children the walk test declines to list.
        _api.Json["GET /_api/v2.0/drives/d1/root/children?$skiptoken=2"] = $$$"""{"value":[{"id":"f2","name":"Skip","webUrl":"{{{DriveUrl}}}/Skip","folder":{}}]}""";
        // A's only child has list item 7 and a percent-encoded web URL, and its entry name keeps
        // the space.
        _api.Json["GET /_api/v2.0/drives/d1/items/f1/children?$expand=listItem"] = $$$"""{"value":[{"id":"m2","name":"B C.msg","webUrl":"{{{DriveUrl}}}/A/B%20C.msg","listItem":{"id":"7"}}]}""";
    }

    [Theory]
    // From above the drive (a site or the tenant), paths start with the drive's name.
    [InlineData("https://t.sharepoint.com/sites", @"Documents\A\B C.msg")]
    // From inside the drive (a folder root), paths are relative to the base.
    [InlineData(DriveUrl, @"A\B C.msg")]
    public async Task SiteWalkListsDrivesAndChildrenWithPathsAndIds(string baseUrl, string expectedPath)
    {
        ServeDrive();

        // canEnumerateChildren returns false for Skip, so Skip is listed but never opened.
        var entries = await Provider()
            .EnumerateDriveItems(Descriptor(SiteId), baseUrl, [], canEnumerateChildren: entry => entry.Name != "Skip")
            .ToListAsync();

        // The drive comes first, then both root pages in order, and only after them A's child.
        Assert.Equal(["Documents", "A", "x.eml", "Skip", "B C.msg"], entries.Select(x => x.Name));
        Assert.Equal([true, true, false, true, false], entries.Select(x => x.IsDirectory));
        // No request for Skip's children (f2) may be made.
        Assert.DoesNotContain(_api.Requests, r => r.Route.Contains("/items/f2/"));

        // The last entry is A's file, and its path depends on the baseUrl passed to the walk.
        var file = entries[^1];
        Assert.Equal(expectedPath, file.Path);
        var fileId = SharePointItemId.FromString(file.ItemId);
        // The file id keeps the site as its domain, drive d1, and list item 7 from the listItem
        // field.
        Assert.Equal(("m2", Site, "d1", "7", SharePointTypeItem.File), (fileId.Id, fileId.Domain, fileId.DriveId, fileId.ListItemId, fileId.Type));
        // The file's parent is folder A (f1), not the drive.
        Assert.Equal("f1", SharePointItemId.FromString(file.ParentItemId).Id);

        // The drive's root is a read-only folder; the site is its parent.
        var driveId = SharePointItemId.FromString(entries[0].ItemId);
        Assert.True(driveId.IsRootFolder && entries[0].IsReadOnly);
        Assert.Equal(SiteId, entries[0].ParentItemId);
    }

    [Fact]
    public async Task OneDrivePathsAreRelativeToTheDriveAndItsRootIsWritable()
    {
        ServeDrive();
        // Built on the same clients and canned responses as the SharePoint provider.
        var provider = new OneDriveForBusinessStorageProvider(
            _api.Client<ISharePointClient>("https://t.sharepoint.com/"),
            _api.Client<IGraphSharedClient>("https://graph.microsoft.com/"),
            NullLogger<OneDriveForBusinessStorageProvider>.Instance);

        // Starts from FolderId("root") and passes no callback, so Skip is listed like any other
        // folder.
        var entries = await provider.EnumerateDriveItems(Descriptor(FolderId("root")), "https://t.sharepoint.com/sites", []).ToListAsync();

        // Unlike the site walk, no Documents entry is emitted, paths start below the drive, and
        // A's child still comes after both root pages.
        Assert.Equal([@"A", "x.eml", "Skip", @"A\B C.msg"], entries.Select(x => x.Path));
        // Every entry is writable, including those directly under the root.
        Assert.All(entries, entry => Assert.False(entry.IsReadOnly));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PathSegmentsAreFoundFromTheSiteAndMissingFoldersCreatedOnRequest(bool create)
    {
        ServeDrive();
        // Folder A is empty, so New can only appear by a POST under f1, which returns n1.
        _api.Json["GET /_api/v2.0/drives/d1/items/f1/children?$expand=listItem"] = """{"value":[]}""";
        _api.Json["POST /_api/v2.0/drives/d1/items/f1/children"] = $$$"""{"id":"n1","name":"New","webUrl":"{{{DriveUrl}}}/A/New","folder":{}}""";

        // The lower-case documents and a must still match Documents and A, so segment names are
        // matched ignoring case.
        var segments = await Provider().FindPathSegments(Descriptor(SiteId), "documents/a/New", "https://t.sharepoint.com/sites", create);

        var post = _api.Requests.Where(r => r.Route.StartsWith("POST")).ToList();
        // Without create, a missing last segment yields no segments at all rather than the found
        // prefix, and nothing is posted.
        if (!create)
        {
            Assert.Empty(segments);
            Assert.Empty(post);
            return;
        }

        Assert.Equal([@"Documents", @"Documents\A", @"Documents\A\New"], segments.Select(x => x.Path));
        Assert.Equal("n1", SharePointItemId.FromString(segments[2].ItemId).Id);
        // The body names the new folder and sets Graph's conflict behavior to fail on an existing
        // name.
        Assert.Contains("\"name\":\"New\"", post.Single().Body);
        Assert.Contains("\"@microsoft.graph.conflictBehavior\":\"fail\"", post.Single().Body);
    }

    [Fact]
    public async Task UploadGoesIntoTheFolderAndReturnsTheFileEntry()
    {
        // The upload is a PUT to folder f1 on drive d1, addressed by the file name, and the reply
        // becomes the entry.
        _api.Json["PUT /_api/v2.0/drives/d1/items/f1:/m.eml:/content"] = $$$"""{"id":"u1","name":"m.eml","webUrl":"{{{DriveUrl}}}/A/m.eml"}""";

        var entry = await Provider().UploadFileAsync(Descriptor(FolderId("f1")), new MemoryStream([1, 2, 3]), "m.eml", CancellationToken.None);

        Assert.Equal(("u1", "d1", SharePointTypeItem.File), (SharePointItemId.FromString(entry!.ItemId).Id, SharePointItemId.FromString(entry.ItemId).DriveId, SharePointItemId.FromString(entry.ItemId).Type));
        // The request body is the stream's raw bytes, and Single() also proves no other request
        // was made.
        Assert.Equal([1, 2, 3], System.Text.Encoding.UTF8.GetBytes(_api.Requests.Single().Body!));
    }

    [Fact]
    public async Task ViewPermissionsMergeUsersGroupsAndSiteGroups()
    {
        // Three grants: Ann as a user with write, group g1 with read, and site group 5 with read.
        _api.Json["GET /_api/v2.0/drives/d1/items/f1/permissions"] = """
            {"value":[
              {"roles":["write"],"grantedToV2":{"user":{"id":"u1","displayName":"Ann","email":"ann@x"},"siteUser":{"id":"7","loginName":"i:0#.f|membership|ann@x"}},"grantedTo":{"user":{"id":"u1"}}},
              {"roles":["read"],"grantedToV2":{"group":{"id":"g1"}}},
              {"roles":["read"],"grantedToV2":{"siteGroup":{"id":"5"}}}]}
            """;
        // g1's transitive members span two pages; nested group g9 is not counted, and the second
        // page repeats u1.
        _api.Json["GET /v1.0/groups/g1/transitiveMembers?$select=id,mail,displayName,userPrincipalName"] = """
            {"value":[{"id":"u2","mail":"bob@x","@odata.type":"#microsoft.graph.user"},{"id":"g9","@odata.type":"#microsoft.graph.group"}],
             "@odata.nextLink":"https://graph.microsoft.com/v1.0/groups/g1/transitiveMembers?$skiptoken=2"}
            """;
        _api.Json["GET /v1.0/groups/g1/transitiveMembers?$skiptoken=2"] = """{"value":[{"id":"u1","@odata.type":"#microsoft.graph.user"}]}""";
        // Site group 5 holds Cy, who is looked up in Graph by email to get u3, and a tenant group
        // whose GUID is expanded through Graph to u4.
        _api.Json["GET /sites/Team/_api/web/sitegroups/getbyid(5)/users"] = $$$"""
            {"d":{"results":[{"Id":9,"LoginName":"i:0#.f|membership|cy@x","Email":"cy@x","Title":"Cy","PrincipalType":1},
                             {"Id":10,"LoginName":"c:0t.c|tenant|{{{Group}}}","PrincipalType":4}]}}
            """;
        _api.Json["GET /v1.0/users/cy@x?$select=id,mail,displayName"] = """{"id":"u3","mail":"cy@x"}""";
        _api.Json[$"GET /v1.0/groups/{Group}/transitiveMembers?$select=id,mail,displayName,userPrincipalName"] = """{"value":[{"id":"u4"}]}""";

        var acl = await Provider().GetUsersWithViewPermissionAsync(Descriptor(FolderId("f1")), "profile");

        // The profile id is included, u1 appears once, and neither g9 nor the site user ids 9 and
        // 10 appear.
        Assert.Equal(["profile", "u1", "u2", "u3", "u4"], acl.IdentityIds.Order());
        // u1 has write directly and read through g1, merged on one identity.
        Assert.Equal(["read", "write"], acl.Identities.Single(x => x.Id == "u1").PermissionLevels.Order());
        Assert.False(acl.HasErrors);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, true, false)]
    [InlineData(HttpStatusCode.Forbidden, false, true)]
    public async Task EveryoneClaimOpensTheListAndForbiddenKeepsTheProfile(HttpStatusCode status, bool everyone, bool error)
    {
        // One site group and one direct user grant, both with read.
        _api.Json["GET /_api/v2.0/drives/d1/items/f1/permissions"] = """{"value":[{"roles":["read"],"grantedToV2":{"siteGroup":{"id":"5"}}},{"roles":["read"],"grantedToV2":{"user":{"id":"u1"}}}]}""";
        // The site group's only member carries the everyone claim.
        _api.Json["GET /sites/Team/_api/web/sitegroups/getbyid(5)/users"] = """{"d":{"results":[{"Id":3,"LoginName":"c:0-.f|rolemanager|spo-grid-all-users/abc","PrincipalType":4}]}}""";
        // For Forbidden, the permissions request itself fails.
        if (status != HttpStatusCode.OK)
        {
            _api.Status["GET /_api/v2.0/drives/d1/items/f1/permissions"] = status;
        }

        var acl = await Provider().GetUsersWithViewPermissionAsync(Descriptor(FolderId("f1")), "profile");

        Assert.Equal(everyone, acl.IsAvailableToEveryone);
        Assert.Equal(error, acl.HasErrors);
        // With everyone set the identity list is empty, and on an error only the profile id
        // remains.
        Assert.Equal(everyone ? [] : ["profile"], acl.IdentityIds);
    }
}
