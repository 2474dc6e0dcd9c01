using System.Net.Http.Json;
using System.Text.Json;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Storages.Providers.FileSystem;
using ixvoTra.Sync.Tests.Application;
using Xunit;

namespace ixvoTra.Sync.Tests.Host;

/// <summary>
/// Its own service program, so the messages it files and the sync events they leave do not meet
/// the counts the other Host tests assert.
/// </summary>
[CollectionDefinition(nameof(MailJobsTests))]
public class MailJobsCollection : ICollectionFixture<ServiceProgram>;

/// <summary>
/// Queued messages and attachments, and CreateDraftMessage: the back-end stand-in queues messages
/// and attachments whose content the mail API stand-in serves, and tells the service program to
/// save them into its file-system storage; the stand-in grants no licence feature.
/// </summary>
[Collection(nameof(MailJobsTests))]
public class MailJobsTests(ServiceProgram program)
{
    private const string OutlookToken = "outlook-token";

    private static string Eml(string subject, string body) =>
        ServiceProgram.Eml.Replace("Quarterly offer", subject).Replace("The quarterly offer is attached.", body)
            .Replace("offer-1@example.com", Guid.NewGuid().ToString("N") + "@example.com");

    /// <summary>
    /// The folder's item id is the machine name plus the path, in FileSystemId's string form, the
    /// same form the tests pass as destinationItemId.
    /// </summary>
    private static string FolderId(string path) => new FileSystemId(Environment.MachineName, path).ToString();

    /// <summary>
    /// Puts the message into the mail API and queues it on the back-end; returns the queue id.
    /// </summary>
    private async Task<(Guid Id, string MessageId)> Queue(string subject, string body, int typeUploader, string? folder,
        object? attachmentsSubfolders = null)
    {
        // Only the storage id is used here; the caller builds the destination path from the same
        // storage's path.
        var (storageId, _) = await program.Storage();
        var messageId = "AAMk" + Guid.NewGuid().ToString("N");
        (await program.MailApi.PutAsync($"/test/messages/{messageId}", new StringContent(Eml(subject, body)))).EnsureSuccessStatusCode();
        // With a null folder, the storage id, storage type and destination item id are all sent as
        // null, so the message has no destination and only rules can route it. The file name is
        // the subject with spaces as hyphens, so "Site visit" is saved as "Site-visit.eml".
        var id = Guid.NewGuid();
        (await program.StandIn.PostAsJsonAsync("/test/saved-messages", new
        {
            id, userId = program.UserId, messageId, messageName = subject.Replace(' ', '-') + ".eml", outlookToken = OutlookToken,
            typeUploader, messageSubject = subject, storageId = folder is null ? (Guid?)null : storageId, storageType = folder is null ? (int?)null : 4,
            destinationItemId = folder is null ? null : FolderId(folder), conversationId = "conversation-" + id, attachmentsSubfolders
        })).EnsureSuccessStatusCode();
        // The queue id finds the completion and the mail API message id finds the sync events.
        return (id, messageId);
    }

    /// <summary>
    /// The completion the program reported to the back-end for a queued message.
    /// </summary>
    private async Task<JsonElement> Completion(Guid id)
    {
        // Completion events hold the queue id under data.id. Until waits for the first one, and
        // Single then fails if the program reported the same message twice.
        async Task<List<JsonElement>> Reported() => (await program.Events("CompleteDownloadMessage"))
            .Select(e => e.GetProperty("data")).Where(d => d.GetProperty("id").GetGuid() == id).ToList();
        await ApplicationHost.Until(async () => (await Reported()).Count > 0);
        return (await Reported()).Single();
    }

    /// <summary>
    /// Limits the search to the collection's file-system storage.
    /// </summary>
    private async Task<IReadOnlyList<MessageSearchResponseItemProto>> Search(string text) =>
        (await program.Client.SearchMessagesByQueryAsync(new MessageSearchQueryRequestProto
            { StorageIdList = { (await program.Storage()).Id.ToString() }, Text = text })).Items;

    /// <summary>
    /// The hub returns every sync event of the user; they are kept for one mail API message id, and
    /// tests expect one per folder filed.
    /// </summary>
    private async Task<List<JsonElement>> SyncEvents(string messageId) =>
        (await program.Hub("GetSyncMessageEvents", new { userIds = new[] { program.UserId } })).EnumerateArray()
        .Where(e => e.GetProperty("messageId").GetString() == messageId).ToList();

    [Fact]
    public async Task QueuedMessageIsFiledIndexedReportedAndRecorded()
    {
        var (_, path) = await program.Storage();
        var archive = Path.Combine(path, "Archive");
        var (id, messageId) = await Queue("Site visit", "Notes from the site visit.", 1, archive);

        // The job name makes the program read the back-end's queue, so the queue entry must be
        // posted before this call.
        await program.Send("UploadedMessagesFS");
        var completion = await Completion(id);
        Assert.True(completion.GetProperty("filed").GetBoolean());
        Assert.Equal(archive, completion.GetProperty("path").GetString());
        Assert.Equal(1, completion.GetProperty("status").GetInt32());

        var file = Path.Combine(archive, "Site-visit.eml");
        // The queued conversationId turns up in the written file, so the program writes the
        // queue's data into the message it saves and does not just copy the mail API content.
        Assert.Contains("conversation-" + id, await File.ReadAllTextAsync(file));
        // Indexing the filed message runs after the completion report, so the search is polled.
        await ApplicationHost.Until(async () => (await Search("visit")).Count == 1);
        Assert.Equal(file, (await Search("visit")).Single().Path);

        var syncEvent = Assert.Single(await SyncEvents(messageId));
        Assert.Equal(archive, syncEvent.GetProperty("destination").GetString());
        Assert.Equal("Site visit", syncEvent.GetProperty("messageSubject").GetString());
    }

    [Fact]
    public async Task AutoMessageIsFiledByRuleOnlyWhereARuleMatches()
    {
        var (storageId, path) = await program.Storage();
        // Two folders of one name, indexed when the back-end has the storage reindexed.
        string[] named = [Path.Combine(path, "Archive", "Köhler456"), Path.Combine(path, "Projects", "Köhler456")];
        foreach (var folder in named)
            Directory.CreateDirectory(folder);
        // Rules can only find folders that are in the index, so the scan must finish, and both new
        // folders must be searchable, before any message is queued.
        Assert.Equal("Started", (await program.Hub("ReindexPath", new { path, storageId })).GetProperty("status").GetString());
        await ApplicationHost.Until(async () => !(await program.Hub("GetStorageScanningState", storageId)).GetBoolean());
        await ApplicationHost.Until(async () => (await program.Client.SearchFoldersByQueryAsync(new FolderSearchQueryInputProto { Query = "Köhler456" }))
            .Items.Count(i => named.Contains(i.Path)) == 2);
        // Only the user's own or company rules route: a keyword rule finds the indexed folder Alpha, a
        // pattern rule keeps the template's shape (six letters of any alphabet, three digits) and
        // finds the subject's word as a folder name; a template's bracketed part is taken as typed.
        var rules = new object[]
        {
            new { creatorUserId = program.UserId, storageId, type = 4, matchType = 2, storageFolderKeywords = new[] { "Alpha" } },
            new { creatorUserId = program.UserId, storageId, type = 1, matchType = 2, template = "Müller123" },
            new { creatorUserId = program.UserId, storageId, type = 1, matchType = 2, template = "[C++]101" },
            new { creatorUserId = Guid.NewGuid(), storageId, type = 4, matchType = 2, storageFolderKeywords = new[] { "Archive" } }
        };
        (await program.StandIn.PutAsJsonAsync($"/test/rules?userId={program.UserId}", rules)).EnsureSuccessStatusCode();
        // typeUploader 2 with no folder leaves filing to the rules.
        var routed = await Queue("Alpha kickoff Köhler456", "Kickoff agenda.", 2, null);
        var unrouted = await Queue("Archive cleanup", "Nothing matches.", 2, null);

        await program.Send("UploadedMessagesFS");
        var completion = await Completion(routed.Id);
        // Expected targets: Alpha under Projects, found by the keyword rule, and both Köhler456
        // folders, found by the pattern rule.
        string[] folders = [Path.Combine(path, "Projects", "Alpha"), .. named];
        Assert.True(completion.GetProperty("filed").GetBoolean());
        Assert.Contains(completion.GetProperty("path").GetString(), folders);
        // Tuples sort by rule type, then text, so (1, "Köhler456") comes before (4, "Alpha"). Each
        // rule type reports a single match, and "[C++]101" reports none because the subject holds
        // no literal "C++".
        Assert.Equal([(1, "Köhler456"), (4, "Alpha")], completion.GetProperty("filingRuleMatches").EnumerateArray()
            .Select(m => (m.GetProperty("pathRuleType").GetInt32(), Assert.Single(m.GetProperty("matches").EnumerateArray()).GetString())).Order());
        // The message is written into every matched folder, not only the one the completion path
        // names.
        Assert.All(folders, folder => Assert.True(File.Exists(Path.Combine(folder, "Alpha-kickoff-Köhler456.eml"))));
        // Each folder filed leaves its own sync event.
        Assert.Equal(folders.Order(), (await SyncEvents(routed.MessageId)).Select(e => e.GetProperty("destination").GetString()).Order());

        // The other user's rule and the conversation filing (not licensed) route nothing.
        completion = await Completion(unrouted.Id);
        // "Archive" is in the subject, but only another user's rule names it, so nothing is filed.
        Assert.False(completion.GetProperty("filed").GetBoolean());
        // The search covers all subfolders, so a copy filed into any folder of the storage would
        // fail the test.
        Assert.Empty(Directory.GetFiles(path, "Archive-cleanup.eml", SearchOption.AllDirectories));
        Assert.Empty(await SyncEvents(unrouted.MessageId));
    }

    [Fact]
    public async Task AttachmentsOfAFiledMessageAreRefusedWithoutTheLicenceFeature()
    {
        var (_, path) = await program.Storage();
        var archive = Path.Combine(path, "Archive");
        // The attachments subfolder is switched on, with "Attachments" as its path under the
        // destination.
        var (id, _) = await Queue("Price list", "Prices attached.", 1, archive, new { isActive = true, path = "Attachments" });

        await program.Send("UploadedMessagesFS");
        Assert.True((await Completion(id)).GetProperty("filed").GetBoolean());
        Assert.True(File.Exists(Path.Combine(archive, "Price-list.eml")));
        // The message itself is still filed; only the attachments subfolder is not created.
        Assert.False(Directory.Exists(Path.Combine(archive, "Attachments")));
    }

    [Fact]
    public async Task QueuedAttachmentIsSavedAndCompleted()
    {
        var (storageId, path) = await program.Storage();
        var archive = Path.Combine(path, "Archive");
        // The attachment is not queued through Queue, so its ids are made here. The mail API
        // serves its content under the message's attachments/att-1 path.
        var (id, messageId) = (Guid.NewGuid(), "AAMk" + Guid.NewGuid().ToString("N"));
        (await program.MailApi.PutAsync($"/test/messages/{messageId}/attachments/att-1", new StringContent("widget 43"))).EnsureSuccessStatusCode();
        (await program.StandIn.PostAsJsonAsync($"/test/saved-attachments?userId={program.UserId}", new
        {
            id, baseFileName = "prices.txt", templateFileName = "2026-prices.txt", attachmentId = "att-1", messageId,
            destinationItemId = FolderId(archive), StorageId = storageId, storageType = 4, outlookToken = OutlookToken
        })).EnsureSuccessStatusCode();

        await program.Send("UploadedAttachments");
        // Unlike message completions, this event's data is the queue id itself, not an object that
        // holds it.
        await ApplicationHost.Until(async () => (await program.Events("CompleteDownloadAttachment"))
            .Any(e => e.GetProperty("data").GetGuid() == id));
        // The file takes templateFileName, not baseFileName.
        Assert.Equal("widget 43", await File.ReadAllTextAsync(Path.Combine(archive, "2026-prices.txt")));
    }

    [Fact]
    public async Task ReplyDraftOfAFiledMessageIsCreatedInTheMailbox()
    {
        var (storageId, path) = await program.Storage();
        // The reply draft is built from a message file already in the storage's Projects folder;
        // no queue entry is involved.
        var draft = await program.Hub("CreateDraftMessage", new
        {
            storageId, path = Path.Combine(path, "Projects", "offer.eml"), storageType = 4, outlookToken = OutlookToken, respondType = 1
        });

        var id = draft.GetProperty("id").GetString();
        // Fails unless the mail API holds exactly one draft with the id the hub returned.
        var created = Assert.Single((await program.MailApi.GetFromJsonAsync<JsonElement[]>("/test/drafts"))!,
            d => d.GetProperty("id").GetString() == id);
        // The hub reports the conversation id that the created draft has in the mailbox.
        Assert.Equal(created.GetProperty("conversationId").GetString(), draft.GetProperty("conversationId").GetString());
        Assert.Contains("Quarterly offer", created.GetProperty("subject").GetString());
        Assert.Equal("ann@example.com", created.GetProperty("toRecipients")[0].GetProperty("emailAddress").GetProperty("address").GetString());
        Assert.Contains("The quarterly offer is attached.", created.GetProperty("body").GetProperty("content").GetString());
    }
}
