using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Providers.Autodesk;
using ixvoTra.Sync.Storages.Providers.Egnyte;
using ixvoTra.Sync.Storages.Providers.SharePoint;
using ixvoTra.Sync.Stubs.CloudStorages;
using ixvoTra.Sync.Tests.Application;
using Xunit;

namespace ixvoTra.Sync.Tests.Host;

/// <summary>
/// Its own service program, so the cloud storages' folders and messages do not meet the searches
/// the other Host tests assert.
/// </summary>
[CollectionDefinition(nameof(CloudStorageTests))]
public class CloudStorageCollection : ICollectionFixture<ServiceProgram>;

/// <summary>
/// Scans, change events, queued messages, access lists and the back-end's reads on SharePoint,
/// OneDrive for Business, Egnyte and Autodesk storages: each created on the back-end stand-in with
/// its linked account's token, its files kept by the cloud storages stand-in that the service
/// program reaches through the storage's service endpoint (Autodesk through its base address).
/// </summary>
[Collection(nameof(CloudStorageTests))]
public class CloudStorageTests(ServiceProgram program)
{
    private const string Token = "cloud-token";
    private static readonly Dictionary<StorageType, Task<Cloud>> Storages = [];

    public static TheoryData<StorageType> Types => [StorageType.SharePoint, StorageType.OneDriveForBusiness, StorageType.Egnyte, StorageType.Autodesk];

    /// <summary>
    /// A storage on the stand-in: its kind folder, the folder its root stands for (relative to the
    /// kind folder) and the storage the back-end holds. Paths in the index start at the root's name.
    /// </summary>
    private record Cloud(Guid Id, string Kind, string Base, StorageProto Storage)
    {
        public string Name => Base.Split('/')[^1];
    }

    private static (string Kind, string Base, string RootId) Layout(StorageType type) => type switch
    {
        StorageType.SharePoint => ("sharepoint", "Team/Documents",
            new SharePointItemId("Team", "Team", "/sites/Team", null, null, SharePointTypeItem.Site).ToString()),
        StorageType.OneDriveForBusiness => ("onedrive", "me/Documents",
            new SharePointItemId(SharePointItemId.RootValue, "me", null, null, CloudStoragesStandIn.IdOf("me/Documents"), SharePointTypeItem.Folder).ToString()),
        StorageType.Egnyte => ("egnyte", "Shared/Mail/Mail", new EgnyteItemId(CloudStoragesStandIn.IdOf("Shared/Mail/Mail"), "/Shared/Mail/Mail").ToString()),
        _ => ("autodesk", "Hub/Project/Mail", new AutodeskId
        {
            HubId = "b." + CloudStoragesStandIn.IdOf("Hub"), ProjectsId = "b." + CloudStoragesStandIn.IdOf("Hub/Project"),
            FolderId = "urn:adsk.wipprod:fs.folder:co." + CloudStoragesStandIn.IdOf("Hub/Project/Mail"), Type = AutodeskItemType.Folders, ProjectType = "ACC"
        }.ToString())
    };

    /// <summary>
    /// Ann may view each storage's Projects folder and what lies below it.
    /// </summary>
    private const string Permissions = """
        {"sharepoint": {"items": {"Team/Documents/Projects": [{"roles": ["read"], "grantedToV2": {"user": {"id": "ann-id", "displayName": "Ann", "email": "ann@example.com"}}}]}},
         "onedrive": {"items": {"me/Documents/Projects": [{"roles": ["read"], "grantedToV2": {"user": {"id": "ann-id", "displayName": "Ann", "email": "ann@example.com"}}}]}},
         "egnyte": {"users": [{"id": 7, "userName": "ann", "email": "ann@example.com"}], "items": {"Shared/Mail/Mail/Projects": {"userPerms": {"ann": "Viewer"}}}},
         "autodesk": {"users": {"Hub/Project": [{"autodeskId": "ann-id", "email": "ann@example.com"}]},
                      "items": {"Hub/Project/Mail/Projects": [{"autodeskId": "ann-id", "email": "ann@example.com", "subjectId": "00000000-0000-0000-0000-000000000001",
                                                               "subjectStatus": "ACTIVE", "subjectType": "USER", "actions": ["VIEW"]}]}}}
        """;

    private Task<Cloud> Storage(StorageType type)
    {
        lock (Storages)
            return Storages.TryGetValue(type, out var storage) ? storage : Storages[type] = AddStorage(type);
    }

    /// <summary>
    /// Puts Projects/Alpha{type} and a message into the stand-in, adds the storage on the back-end
    /// (SharePoint and OneDrive with two mail-folder templates, Alpha{type} matching the second),
    /// refreshes the program's cache and scans folders and messages as the desktop does.
    /// </summary>
    private async Task<Cloud> AddStorage(StorageType type)
    {
        var (kind, @base, rootId) = Layout(type);
        await File.WriteAllTextAsync(Path.Combine(program.CloudRoot, "permissions.json"), Permissions);
        var folder = Directory.CreateDirectory(Path.Combine(program.CloudRoot, kind, @base, "Projects", $"Alpha{type}")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "..", "offer.EML"), ServiceProgram.Eml.Replace("Quarterly offer", $"Quarterly offer {type}")
            .Replace("text/plain; charset", "text/html; charset").Replace("The quarterly offer is attached.", "<p>The quarterly offer is attached.</p><img src=\"cid:logo\">"));
        var response = await program.StandIn.PostAsJsonAsync($"/test/storages?token={Token}", new
        {
            type, serviceEndpoint = type == StorageType.Autodesk ? null : $"{program.CloudUrl}/{kind}", integrationProfileId = "owner-profile",
            rootFolder = new { id = rootId, name = @base.Split('/')[^1] }
        });
        var id = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        if (type is StorageType.SharePoint or StorageType.OneDriveForBusiness)
        {
            (await program.StandIn.PutAsJsonAsync($"/test/folder-paths/{id}", new[] { @"*\Projects", $@"*\*\Alpha{type}" })).EnsureSuccessStatusCode();
            // A folder whose name only ends like a template's is not a mail folder; its message is not counted below.
            var lookalike = Directory.CreateDirectory(Path.Combine(program.CloudRoot, kind, @base, "OldProjects")).FullName;
            await File.WriteAllTextAsync(Path.Combine(lookalike, "old.eml"), ServiceProgram.Eml);
        }
        var storage = (await program.Client.GetStoragesAsync(new GetStoragesRequestProto { Refresh = true })).StoragesList.Single(s => s.Id == id);
        foreach (var mode in new[] { 1, 2 })
            await program.Client.ScanStorageAsync(new ScanStorageProto
                { ScanKey = new ScanStorageKeyProto { Id = id, ScanMode = mode }, ScanType = 1, IndexingMode = 2 });
        await ApplicationHost.Until(async () =>
        {
            var counts = await program.Client.GetIndexCountsAsync(new IndexCountRequestProto { StoragesId = { id } });
            return counts.FolderCounts?.Items.SingleOrDefault()?.IndexCount >= 2 && counts.MessageCounts?.Items.SingleOrDefault()?.IndexCount == 1;
        });
        return new Cloud(Guid.Parse(id), kind, @base, storage);
    }

    [Theory]
    [MemberData(nameof(Types))]
    public async Task ScanFindsFoldersAndMessages(StorageType type)
    {
        var cloud = await Storage(type);
        var folders = await program.Client.SearchFoldersByQueryAsync(new FolderSearchQueryInputProto { Query = $"Alpha{type}" });
        var folder = Assert.Single(folders.Items);
        Assert.Equal((cloud.Id.ToString(), $@"{cloud.Name}\Projects\Alpha{type}"), (folder.StorageId, folder.Path));

        var messages = await program.Client.SearchMessagesByQueryAsync(new MessageSearchQueryRequestProto
            { StorageIdList = { cloud.Id.ToString() }, Text = "quarterly" });
        var message = Assert.Single(messages.Items);
        Assert.Equal(($"Quarterly offer {type}", $@"{cloud.Name}\Projects\offer.EML"), (message.MessageSubject, message.Path));
        var body = await program.Client.GetMessageAsync(new GetMessageRequestProto { StorageId = cloud.Id.ToString(), Path = message.Path });
        Assert.Contains("The quarterly offer is attached.", body.Body);

        // Once the storage no longer gives the file, the indexed body is shown.
        var file = Path.Combine(program.CloudRoot, cloud.Kind, cloud.Base, "Projects", "offer.EML");
        var eml = await File.ReadAllBytesAsync(file);
        File.Delete(file);
        try
        {
            body = await program.Client.GetMessageAsync(new GetMessageRequestProto { StorageId = cloud.Id.ToString(), Path = message.Path });
            Assert.Contains("The quarterly offer is attached.", body.Body);
        }
        finally
        {
            await File.WriteAllBytesAsync(file, eml);
        }
    }

    /// <summary>
    /// The back-end asks for a message of a cloud storage by the path its search found, with the
    /// storage's endpoint and its account's token.
    /// </summary>
    [Theory]
    [MemberData(nameof(Types))]
    public async Task HubReadsMessageAttachmentAndDownloadLink(StorageType type)
    {
        var cloud = await Storage(type);
        var messages = await program.Hub("SearchMessages", new
        {
            value = new { storageSearchScopes = new[] { new { storageId = cloud.Id, ignoreAcl = true } }, text = "quarterly" },
            requestor = new { acl = Array.Empty<string>() }
        });
        var path = Assert.Single(messages.GetProperty("messages").EnumerateArray()).GetProperty("path").GetString();
        var query = new { storageId = cloud.Id, path, storageType = type, serviceEndpoint = cloud.Storage.ServiceEndpoint, integrationToken = Token, fileName = "prices.txt" };

        Assert.Contains("The quarterly offer is attached.", (await program.Hub("GetMessage", query)).GetProperty("body").GetString());
        Assert.Contains("The quarterly offer is attached.", (await program.Hub("GetMessageForPrint", query)).GetProperty("body").GetString());
        var file = await program.Hub("GetAttachmentFile", query);
        Assert.Equal("widget 42", Encoding.UTF8.GetString(file.GetProperty("contentBytes").GetBytesFromBase64()).TrimEnd());

        var url = (await program.Hub("GetMessageDownloadUrl", query)).GetProperty("downloadUrl").GetString()!;
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == CloudStoragesStandIn.Certificate.Thumbprint };
        using var http = new HttpClient(handler);
        Assert.Contains($"Subject: Quarterly offer {type}", await http.GetStringAsync(url));
    }

    /// <summary>
    /// The location page asks for a cloud folder's access list by the item id its search
    /// found; the scan stamped the same list into the index.
    /// </summary>
    [Theory]
    [MemberData(nameof(Types))]
    public async Task ViewPermissionsComeBackAsTheAccessList(StorageType type)
    {
        var cloud = await Storage(type);
        var folder = Assert.Single((await program.Client.SearchFoldersByQueryAsync(new FolderSearchQueryInputProto { Query = $"Alpha{type}" })).Items);
        var acl = await program.Client.GetUsersWithViewPermissionAsync(new GetUsersWithViewPermissionProto
        {
            StorageDescriptor = new StorageDescriptorProto { StorageId = folder.StorageId, Type = cloud.Storage.Type, ItemId = folder.ItemId, ServiceEndpoint = cloud.Storage.ServiceEndpoint ?? "" },
            IntegrationProfileId = "owner-profile"
        });
        var ann = Assert.Single(acl.Identities, i => i.Email == "ann@example.com");
        Assert.False(acl.IsAvailableToEveryone);
        Assert.Contains(ann.Id, folder.Acl);
    }

    /// <summary>
    /// The back-end passes on the storage's change events; a deleted folder leaves the index
    /// and an added one enters it with the access list the storage gives, also after an event
    /// whose item the storage cannot read.
    /// </summary>
    [Theory]
    [MemberData(nameof(Types))]
    public async Task SubscriptionEventsUpdateTheIndex(StorageType type)
    {
        var cloud = await Storage(type);
        async Task<List<FolderSearchResponseItemProto>> Alpha() =>
            (await program.Client.SearchFoldersByQueryAsync(new FolderSearchQueryInputProto { Query = $"Alpha{type}" })).Items.ToList();
        var folder = Assert.Single(await Alpha());
        object Events(int operation, params string[] itemIds) => itemIds.Select(itemId => new
        {
            folderIndexDto = new { storageId = cloud.Id, storageType = type, itemId, folder.Path, name = $"Alpha{type}", folder.WebUrl },
            indexOperationType = operation, integrationProfileId = "owner-profile", accessToken = Token, serviceEndpoint = cloud.Storage.ServiceEndpoint
        }).ToArray();

        await program.Send("HandleStorageSubscriptionEvents", Events(3, folder.ItemId));
        await ApplicationHost.Until(async () => (await Alpha()).Count == 0);
        await program.Send("HandleStorageSubscriptionEvents", Events(2, "unknown-item", folder.ItemId));
        await ApplicationHost.Until(async () => (await Alpha()).Count == 1);
        Assert.Equal(folder.Acl, (await Alpha()).Single().Acl);
    }

    /// <summary>
    /// A message queued for a cloud folder is downloaded from the mail API, uploaded into the
    /// folder, indexed and reported.
    /// </summary>
    [Theory]
    [MemberData(nameof(Types))]
    public async Task QueuedMessageIsSavedIntoTheCloudFolder(StorageType type)
    {
        var cloud = await Storage(type);
        var folder = Assert.Single((await program.Client.SearchFoldersByQueryAsync(new FolderSearchQueryInputProto { Query = $"Alpha{type}" })).Items);
        var messageId = "AAMk" + Guid.NewGuid().ToString("N");
        var subject = $"Site visit {type}";
        (await program.MailApi.PutAsync($"/test/messages/{messageId}", new StringContent(ServiceProgram.Eml.Replace("Quarterly offer", subject)
            .Replace("The quarterly offer is attached.", "Notes from the visit.").Replace("offer-1@example.com", messageId + "@example.com")))).EnsureSuccessStatusCode();
        var id = Guid.NewGuid();
        (await program.StandIn.PostAsJsonAsync("/test/saved-messages", new
        {
            id, userId = program.UserId, messageId, messageName = "Site-visit.eml", outlookToken = "outlook-token", typeUploader = 1, messageSubject = subject,
            storageId = cloud.Id, storageType = type, destinationItemId = folder.ItemId, integrationToken = Token, integrationProfileId = "owner-profile",
            serviceEndpoint = cloud.Storage.ServiceEndpoint, conversationId = "conversation-" + id
        })).EnsureSuccessStatusCode();

        await program.Send("UploadedMessagesFS");
        await ApplicationHost.Until(async () => (await program.Events("CompleteDownloadMessage")).Any(e => e.GetProperty("data").GetProperty("id").GetGuid() == id));
        var completion = (await program.Events("CompleteDownloadMessage")).Select(e => e.GetProperty("data")).Single(d => d.GetProperty("id").GetGuid() == id);
        Assert.True(completion.GetProperty("filed").GetBoolean(), completion.ToString());
        Assert.Contains(subject, await File.ReadAllTextAsync(Path.Combine(program.CloudRoot, cloud.Kind, cloud.Base, "Projects", $"Alpha{type}", "Site-visit.eml")));
        await ApplicationHost.Until(async () => (await program.Client.SearchMessagesByQueryAsync(new MessageSearchQueryRequestProto
            { StorageIdList = { cloud.Id.ToString() }, Text = "visit" })).Items.Any(m => m.MessageSubject == subject));
    }
}
