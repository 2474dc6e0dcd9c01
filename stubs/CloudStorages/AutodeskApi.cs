// Stands in for the Autodesk Platform Services routes (IAutodeskClient, IAutodeskS3Client, 004) at
// the Autodesk base address https://127.0.0.1:<port>/, keeping the files in <root>/autodesk: hubs
// are its folders, projects the folders of a hub (a project's folder is its root folder), then
// folders and files. Folder permissions and project users come from permissions.json ("autodesk":
// "items" by folder path, "users" by "<hub>/<project>"). Routes:
//   GET  /project/v1/hubs/{hubId}, /project/v1/hubs/{hubId}/projects/{projectId}, .../topFolders
//   GET  /construction/admin/v1/accounts/{accountId}/projects, /construction/admin/v1/projects/{projectId}/users
//   GET  /data/v1/projects/{projectId}/folders/{folderId}, .../contents (filter[type]), .../search
//        (filter[type]=versions, filter[attributes.displayName]-contains; the folder and those below)
//   GET  /data/v1/projects/{projectId}/items/{itemId}/versions
//   GET  /bim360/docs/v1/projects/{projectId}/folders/{folderId}/permissions
//   POST /data/v1/projects/{projectId}/folders     a new folder under relationships.parent
//   POST /data/v1/projects/{projectId}/storage     reserves the object of a new file in a folder
//   GET  /oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload    a signed upload URL
//   PUT  /s3/{bucketKey}/{objectKey}?signature=..  the upload itself (no token)
//   POST /oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload    completes the upload
//   POST /data/v1/projects/{projectId}/items       the file's first version: writes the uploaded
//                                                  object into the folder (409 when the name is taken)
//   GET  /oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3download  a signed download URL
//   GET  /s3/{bucketKey}/{objectKey}?signature=..  the download itself (no token)
// Ids carry the item's path (Store.Id) behind the prefixes the real API uses; an object key is the
// id of the file's path.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ixvoTra.Sync.Stubs.CloudStorages;

/// <summary>
/// Answers Autodesk-shaped JSON from a folder tree kept by Store, with hubs, projects, folders and
/// files as nested paths. Every id carries Store.Id of its path behind an Autodesk-style prefix,
/// and PathOf strips that prefix to turn any id back into the path. An upload takes several calls
/// in order: reserve the object with POST storage, GET the signed upload URL, PUT the bytes to /s3,
/// POST to complete the upload, then POST items. The bytes wait in the in-memory uploads map until
/// the items call writes them into the folder and drops the entry.
/// </summary>
internal static class AutodeskApi
{
    private const string Kind = "autodesk";
    private const string Bucket = "wip.dm.prod";

    public static void Map(WebApplication app, Store store)
    {
        var api = Store.Api(app, string.Empty);
        // Uploaded objects wait here, keyed by object key, until a version puts them into a folder.
        var uploads = new ConcurrentDictionary<string, (byte[] Content, bool Complete)>();

        string FolderId(string path) => "urn:adsk.wipprod:fs.folder:co." + Store.Id(path);
        string ItemId(string path) => "urn:adsk.wipprod:dm.lineage:" + Store.Id(path);
        // Every file here has only version 1, whereas the real API adds a numbered version for
        // each new upload of an item.
        string VersionId(string path) => $"urn:adsk.wipprod:fs.file:vf.{Store.Id(path)}?version=1";
        string ObjectId(string path) => $"urn:adsk.objects:os.object:{Bucket}/{Store.Id(path)}";
        // The path behind any of the ids above, a hub or project id ("b.<id>") or a bare id.
        string? PathOf(string id)
        {
            var bare = id.Split('?')[0];
            return Store.PathOf(bare[(bare.LastIndexOfAny([':', '.']) + 1)..]);
        }

        int Depth(string path) => path.Length == 0 ? 0 : path.Split('/').Length;
        bool IsProject(string? path) => path is not null && Depth(path) == 2 && store.IsFolder(Kind, path);
        // A folder of the project the route names: the project's root folder or one below it.
        string? Folder(string projectId, string folderId) =>
            PathOf(projectId) is { } project && IsProject(project) && PathOf(folderId) is { } path &&
            (path == project || path.StartsWith(project + "/")) && store.IsFolder(Kind, path) ? path : null;
        string WebView(HttpRequest r, string path) => $"{r.Scheme}://{r.Host}/docs/files/{Uri.EscapeDataString(path)}";
        JsonObject Data(string type, string id) => new() { ["data"] = new JsonObject { ["type"] = type, ["id"] = id } };

        JsonObject Attributes(string path, string name, string extensionType) => new()
        {
            ["name"] = name, ["displayName"] = name, ["createTime"] = store.Modified(Kind, path),
            ["extension"] = new JsonObject { ["type"] = extensionType, ["version"] = "1.0" }
        };

        // A project's root folder is named by a GUID, as the real one is.
        JsonObject FolderJson(HttpRequest r, string path) => new()
        {
            ["type"] = "folders", ["id"] = FolderId(path),
            ["attributes"] = Attributes(path, Depth(path) == 2 ? new Guid(MD5.HashData(Encoding.UTF8.GetBytes(path))).ToString() : Path.GetFileName(path), "folders:autodesk.bim360:Folder"),
            ["relationships"] = Depth(path) > 2 ? new JsonObject { ["parent"] = Data("folders", FolderId(Store.Parent(path))) } : new JsonObject(),
            ["links"] = new JsonObject { ["webView"] = new JsonObject { ["href"] = WebView(r, path) } }
        };

        JsonObject ItemJson(HttpRequest r, string path) => new()
        {
            ["type"] = "items", ["id"] = ItemId(path), ["attributes"] = Attributes(path, Path.GetFileName(path), "items:autodesk.bim360:File"),
            ["relationships"] = new JsonObject { ["tip"] = Data("versions", VersionId(path)), ["parent"] = Data("folders", FolderId(Store.Parent(path))) },
            ["links"] = new JsonObject { ["webView"] = new JsonObject { ["href"] = WebView(r, path) } }
        };

        JsonObject VersionJson(string path) => new()
        {
            ["type"] = "versions", ["id"] = VersionId(path), ["attributes"] = Attributes(path, Path.GetFileName(path), "versions:autodesk.bim360:File"),
            ["relationships"] = new JsonObject { ["item"] = Data("items", ItemId(path)), ["storage"] = Data("objects", ObjectId(path)) }
        };

        JsonObject ProjectJson(HttpRequest r, string path) => new()
        {
            ["type"] = "projects", ["id"] = "b." + Store.Id(path),
            ["attributes"] = new JsonObject
            {
                ["name"] = Path.GetFileName(path),
                ["extension"] = new JsonObject { ["type"] = "projects:autodesk.bim360:Project", ["data"] = new JsonObject { ["projectType"] = "ACC" } }
            },
            ["relationships"] = new JsonObject { ["hub"] = Data("hubs", "b." + Store.Id(Store.Parent(path))), ["rootFolder"] = Data("folders", FolderId(path)) },
            ["links"] = new JsonObject { ["webView"] = new JsonObject { ["href"] = WebView(r, path) } }
        };

        IResult One(JsonNode? data) => data is null ? Store.NotFound() : Results.Json(new JsonObject { ["data"] = data });
        IResult Many(IEnumerable<JsonNode> data) => Results.Json(new JsonObject { ["data"] = new JsonArray([.. data]) });
        // All results come back in one page with offset 0 and limit equal to the count, and any
        // limit or offset in the query is ignored, unlike the real admin API, which pages its
        // results.
        IResult AdminList(IEnumerable<JsonNode> results)
        {
            var list = results.ToList();
            return Results.Json(new JsonObject
            {
                ["pagination"] = new JsonObject { ["limit"] = list.Count, ["offset"] = 0, ["totalResults"] = list.Count }, ["results"] = new JsonArray([.. list.Select(r => r.DeepClone())])
            });
        }

        api.MapGet("/project/v1/hubs/{hubId}", (string hubId) => PathOf(hubId) is { } hub && Depth(hub) == 1 && store.IsFolder(Kind, hub)
            ? One(new JsonObject { ["type"] = "hubs", ["id"] = "b." + Store.Id(hub), ["attributes"] = new JsonObject { ["name"] = hub } })
            : Store.NotFound());
        api.MapGet("/project/v1/hubs/{hubId}/projects/{projectId}", (HttpRequest r, string hubId, string projectId) =>
            PathOf(projectId) is { } project && IsProject(project) && Store.Parent(project) == PathOf(hubId) ? One(ProjectJson(r, project)) : Store.NotFound());
        api.MapGet("/project/v1/hubs/{hubId}/projects/{projectId}/topFolders", (HttpRequest r, string hubId, string projectId) =>
            PathOf(projectId) is { } project && IsProject(project) && Store.Parent(project) == PathOf(hubId)
                ? Many(store.Children(Kind, project).Where(c => c.IsFolder).Select(c => FolderJson(r, c.Path)))
                : Store.NotFound());
        api.MapGet("/construction/admin/v1/accounts/{accountId}/projects", (string accountId) =>
            PathOf(accountId) is { } hub && Depth(hub) == 1 && store.IsFolder(Kind, hub)
                ? AdminList(store.Children(Kind, hub).Where(c => c.IsFolder).Select(c => new JsonObject
                {
                    ["id"] = Store.Id(c.Path), ["name"] = Path.GetFileName(c.Path), ["status"] = "active"
                }))
                : Store.NotFound());
        api.MapGet("/construction/admin/v1/projects/{projectId}/users", (string projectId, HttpRequest r) =>
            PathOf(projectId) is { } project && IsProject(project)
                ? AdminList((store.Lookup(Kind, "users", project, false) as JsonArray ?? []).OfType<JsonObject>()
                    .Where(u => r.Query["filter[status]"] is not [{ } status] || string.Equals((string?)u["status"] ?? "active", status, StringComparison.OrdinalIgnoreCase)))
                : Results.Json(new JsonObject { ["error"] = "Project users not found." }, statusCode: 404));

        api.MapGet("/data/v1/projects/{projectId}/folders/{folderId}", (HttpRequest r, string projectId, string folderId) =>
            Folder(projectId, folderId) is { } folder ? One(FolderJson(r, folder)) : Store.NotFound());
        api.MapGet("/data/v1/projects/{projectId}/folders/{folderId}/contents", (HttpRequest r, string projectId, string folderId) =>
        {
            if (Folder(projectId, folderId) is not { } folder)
                return Store.NotFound();
            var type = r.Query["filter[type]"].ToString();
            return Many(store.Children(Kind, folder)
                .Where(c => type.Length == 0 || type == (c.IsFolder ? "folders" : "items"))
                .Select(c => c.IsFolder ? FolderJson(r, c.Path) : ItemJson(r, c.Path)));
        });
        api.MapGet("/data/v1/projects/{projectId}/folders/{folderId}/search", (HttpRequest r, string projectId, string folderId) =>
        {
            if (Folder(projectId, folderId) is not { } folder)
                return Store.NotFound();
            var contains = r.Query["filter[attributes.displayName]-contains"].ToString();
            var files = Directory.EnumerateFiles(store.Full(Kind, folder)!, "*", SearchOption.AllDirectories)
                .Select(full => Store.Combine(folder, Path.GetRelativePath(store.Full(Kind, folder)!, full).Replace('\\', '/')))
                .Where(path => Path.GetFileName(path).Contains(contains, StringComparison.OrdinalIgnoreCase));
            return Many(files.Select(VersionJson));
        });
        api.MapGet("/data/v1/projects/{projectId}/items/{itemId}/versions", (string projectId, string itemId) =>
            PathOf(itemId) is { } path && PathOf(projectId) is { } project && path.StartsWith(project + "/") && store.IsFile(Kind, path)
                ? Many([VersionJson(path)])
                : Store.NotFound());
        api.MapGet("/bim360/docs/v1/projects/{projectId}/folders/{folderId}/permissions", (string projectId, string folderId) =>
            Folder(projectId, folderId) is { } folder ? Results.Json(store.Lookup(Kind, "items", folder) ?? new JsonArray()) : Store.NotFound());

        api.MapPost("/data/v1/projects/{projectId}/folders", async (HttpRequest r, string projectId) =>
        {
            var body = await JsonNode.ParseAsync(r.Body);
            var name = (string?)body?["data"]?["attributes"]?["name"] ?? string.Empty;
            if (Folder(projectId, (string?)body?["data"]?["relationships"]?["parent"]?["data"]?["id"] ?? string.Empty) is not { } parent)
                return Store.NotFound();
            if (!Store.IsName(name) || store.Full(Kind, Store.Combine(parent, name)) is not { } full)
                return Store.Error(400, "The folder name is not valid.");
            if (Path.Exists(full))
                return Store.Error(409, "A folder with this name already exists.");
            Directory.CreateDirectory(full);
            return Results.Json(new JsonObject { ["data"] = FolderJson(r, Store.Combine(parent, name)) }, statusCode: 201);
        });
        api.MapPost("/data/v1/projects/{projectId}/storage", async (HttpRequest r, string projectId) =>
        {
            var body = await JsonNode.ParseAsync(r.Body);
            var name = (string?)body?["data"]?["attributes"]?["name"] ?? string.Empty;
            if (Folder(projectId, (string?)body?["data"]?["relationships"]?["target"]?["data"]?["id"] ?? string.Empty) is not { } folder)
                return Store.NotFound();
            return Store.IsName(name)
                ? Results.Json(new JsonObject { ["data"] = new JsonObject { ["type"] = "objects", ["id"] = ObjectId(Store.Combine(folder, name)) } }, statusCode: 201)
                : Store.Error(400, "The file name is not valid.");
        });

        string S3Url(HttpRequest r, string verb, string objectKey) => $"{r.Scheme}://{r.Host}/s3/{Bucket}/{objectKey}?signature={store.Sign(verb + objectKey)}";
        // Always one URL, on this same host and signed by the store, whatever the parts parameter
        // asks for; the real route returns one presigned Amazon S3 URL per requested part.
        api.MapGet("/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload", (HttpRequest r, string objectKey) =>
            Results.Json(new JsonObject { ["uploadKey"] = store.Sign("upload" + objectKey), ["urls"] = new JsonArray(S3Url(r, "PUT", objectKey)) }));
        app.MapPut("/s3/{bucketKey}/{objectKey}", async (HttpRequest r, string objectKey, string? signature) =>
        {
            if (!store.IsSigned("PUT" + objectKey, signature))
                return Store.Error(403, "The signature does not match.");
            uploads[objectKey] = (await Store.ReadBytes(r), false);
            return Results.Ok();
        });
        api.MapPost("/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload", async (HttpRequest r, string bucketKey, string objectKey) =>
        {
            var body = await JsonNode.ParseAsync(r.Body);
            if (!store.IsSigned("upload" + objectKey, (string?)body?["uploadKey"]) || !uploads.TryGetValue(objectKey, out var upload))
                return Store.Error(400, "No upload was made for this upload key.");
            uploads[objectKey] = upload with { Complete = true };
            return Results.Json(new JsonObject { ["bucketKey"] = bucketKey, ["objectKey"] = objectKey, ["size"] = upload.Content.Length });
        });
        api.MapPost("/data/v1/projects/{projectId}/items", async (HttpRequest r, string projectId) =>
        {
            var body = await JsonNode.ParseAsync(r.Body);
            var name = (string?)body?["data"]?["attributes"]?["displayName"] ?? string.Empty;
            var objectId = (string?)body?["included"]?[0]?["relationships"]?["storage"]?["data"]?["id"] ?? string.Empty;
            var objectKey = objectId[(objectId.LastIndexOf('/') + 1)..];
            if (Folder(projectId, (string?)body?["data"]?["relationships"]?["parent"]?["data"]?["id"] ?? string.Empty) is not { } folder)
                return Store.NotFound();
            var path = Store.Combine(folder, name);
            if (!Store.IsName(name) || store.Full(Kind, path) is not { } full || PathOf(objectKey) != path)
                return Store.Error(400, "The item does not match its storage object.");
            if (Path.Exists(full))
                return Store.Error(409, "An item with this name already exists.");
            if (!uploads.TryGetValue(objectKey, out var upload) || !upload.Complete)
                return Store.Error(400, "The storage object has not been uploaded.");
            await File.WriteAllBytesAsync(full, upload.Content);
            uploads.TryRemove(objectKey, out _);
            return Results.Json(new JsonObject { ["data"] = ItemJson(r, path), ["included"] = new JsonArray(VersionJson(path)) }, statusCode: 201);
        });
        api.MapGet("/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3download", (HttpRequest r, string objectKey) =>
            store.IsFile(Kind, PathOf(objectKey))
                ? Results.Json(new JsonObject { ["status"] = "complete", ["url"] = S3Url(r, "GET", objectKey) })
                : Store.NotFound());
        app.MapGet("/s3/{bucketKey}/{objectKey}", (string objectKey, string? signature) =>
            store.IsSigned("GET" + objectKey, signature) && store.IsFile(Kind, PathOf(objectKey))
                ? Results.File(store.Full(Kind, PathOf(objectKey))!, "application/octet-stream")
                : Store.Error(403, "The signature does not match."));
    }
}
