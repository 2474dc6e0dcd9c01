// Stands in for the Egnyte public API (IEgnyteClient, 004) on the tenant's service endpoint
// https://127.0.0.1:<port>/egnyte, keeping the files in <root>/egnyte (Egnyte path "/Shared/A" is
// <root>/egnyte/Shared/A). Users, groups and folder permissions come from permissions.json
// ("egnyte": "users", "groups", "items"). Routes (all below /egnyte):
//   GET  /pubapi/v1/fs                        the root folder with its folders and files
//   GET  /pubapi/v1/fs/ids/folder/{folderId}  a folder by id, with its folders and files
//   POST /pubapi/v1/fs/{path}                 {"action": "add_folder"} creates the folder
//   POST /pubapi/v1/fs-content/{path}         uploads the body as the file at path
//   GET  /pubapi/v1/fs-content/{path}         downloads the file
//   GET  /pubapi/v2/perms/{path}              the folder's user and group permissions
//   GET  /pubapi/v2/users, /pubapi/v2/groups, /pubapi/v2/groups/{groupId}
//   POST /pubapi/v1/links                     {"path", "type": "file"} gives a signed download link
//   GET  /dl/{id}/{signature}                 what such a link downloads (no token)
using System.Text.Json.Nodes;

namespace ixvoTra.Sync.Stubs.CloudStorages;

internal static class EgnyteApi
{
    private const string Kind = "egnyte";

    public static void Map(WebApplication app, Store store)
    {
        // Any non-empty bearer token is let through, whereas Egnyte checks the token and rejects
        // one that is not valid.
        var api = Store.Api(app, "/" + Kind);

        JsonObject Entry(string path, bool isFolder) => new()
        {
            ["name"] = path.Length == 0 ? "/" : Path.GetFileName(path), ["path"] = "/" + path, ["is_folder"] = isFolder,
            ["folder_id"] = isFolder ? Store.Id(path) : null, ["entry_id"] = isFolder ? null : Store.Id(path),
            ["uploaded"] = store.Modified(Kind, path).Ticks
        };

        IResult Folder(string? path)
        {
            if (!store.IsFolder(Kind, path))
                return Store.Error(404, "Folder not found.");
            var folder = Entry(path!, true);
            var children = store.Children(Kind, path!).ToList();
            folder["folders"] = new JsonArray([.. children.Where(c => c.IsFolder).Select(c => Entry(c.Path, true))]);
            folder["files"] = new JsonArray([.. children.Where(c => !c.IsFolder).Select(c => Entry(c.Path, false))]);
            return Results.Json(folder);
        }

        api.MapGet("/pubapi/v1/fs", () => Folder(string.Empty));
        api.MapGet("/pubapi/v1/fs/ids/folder/{folderId}", (string folderId) => Folder(Store.PathOf(folderId)));
        api.MapPost("/pubapi/v1/fs/{**path}", async (string path, HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<JsonObject>();
            path = path.Trim('/');
            if ((string?)body?["action"] != "add_folder" || !Store.IsName(Path.GetFileName(path)) || store.Full(Kind, path) is not { } full)
                return Store.Error(400, "The request is not valid.");
            if (!store.IsFolder(Kind, Store.Parent(path)))
                return Store.Error(404, "Parent folder not found.");
            if (Path.Exists(full))
                return Store.Error(403, "Folder already exists at this location.");
            Directory.CreateDirectory(full);
            return Results.Json(Entry(path, true), statusCode: 201);
        });
        api.MapPost("/pubapi/v1/fs-content/{**path}", async (string path, HttpRequest request) =>
        {
            path = path.Trim('/');
            if (!Store.IsName(Path.GetFileName(path)) || store.Full(Kind, path) is not { } full || Directory.Exists(full))
                return Store.Error(400, "The path is not valid.");
            if (!store.IsFolder(Kind, Store.Parent(path)))
                return Store.Error(404, "Parent folder not found.");
            // An existing file is overwritten in place with no earlier version kept, whereas
            // Egnyte keeps the previous content as an older version.
            await File.WriteAllBytesAsync(full, await Store.ReadBytes(request));
            return Results.Json(new JsonObject { ["entry_id"] = Store.Id(path), ["group_id"] = Store.Id(path) });
        });
        api.MapGet("/pubapi/v1/fs-content/{**path}", (string path) =>
            store.IsFile(Kind, path.Trim('/')) ? Results.File(store.Full(Kind, path.Trim('/'))!, "application/octet-stream") : Store.Error(404, "File not found."));
        api.MapGet("/pubapi/v2/perms/{**path}", (string path) => store.Exists(Kind, path.Trim('/'))
            ? Results.Json(store.Lookup(Kind, "items", path.Trim('/')) ?? new JsonObject { ["userPerms"] = new JsonObject(), ["groupPerms"] = new JsonObject() })
            : Store.Error(404, "Folder not found."));

        IResult List(IEnumerable<JsonNode> resources)
        {
            var list = resources.ToList();
            return Results.Json(new JsonObject
            {
                ["startIndex"] = 1, ["totalResults"] = list.Count, ["itemsPerPage"] = list.Count, ["resources"] = new JsonArray([.. list.Select(r => r.DeepClone())])
            });
        }

        IEnumerable<JsonObject> Groups() => (store.Section(Kind, "groups") as JsonArray ?? []).OfType<JsonObject>();
        // All users come back in one page and the startIndex and count query parameters are
        // ignored, while Egnyte splits long user lists into pages.
        api.MapGet("/pubapi/v2/users", () => List((store.Section(Kind, "users") as JsonArray ?? []).OfType<JsonObject>()));
        api.MapGet("/pubapi/v2/groups", () => List(Groups().Select(g => new JsonObject { ["id"] = g["id"]?.DeepClone(), ["displayName"] = g["displayName"]?.DeepClone() })));
        api.MapGet("/pubapi/v2/groups/{groupId}", (string groupId) =>
            Groups().FirstOrDefault(g => string.Equals((string?)g["id"], groupId, StringComparison.OrdinalIgnoreCase)) is { } group
                ? Results.Json(group)
                : Store.Error(404, "Group not found."));

        api.MapPost("/pubapi/v1/links", (HttpRequest request, JsonObject body) =>
        {
            var path = ((string?)body["path"] ?? string.Empty).Trim('/');
            // Only file links are made here and a request of type folder gets 404, though Egnyte
            // can also create folder links.
            if ((string?)body["type"] != "file" || !store.IsFile(Kind, path))
                return Store.Error(404, "File not found.");
            var id = Store.Id(path);
            var link = new JsonObject { ["id"] = id, ["url"] = $"{request.Scheme}://{request.Host}/{Kind}/dl/{id}/{store.Sign(Kind + path)}", ["recipients"] = new JsonArray() };
            return Results.Json(new JsonObject { ["links"] = new JsonArray(link), ["path"] = "/" + path, ["type"] = "file", ["accessibility"] = body["accessibility"]?.DeepClone() });
        });
        app.MapGet($"/{Kind}/dl/{{id}}/{{signature}}", (string id, string signature) =>
            Store.PathOf(id) is { } path && store.IsSigned(Kind + path, signature) && store.IsFile(Kind, path)
                ? Results.File(store.Full(Kind, path)!, "application/octet-stream", Path.GetFileName(path))
                : Store.Error(403, "The link is not valid."));
    }
}
