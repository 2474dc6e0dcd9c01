// Stands in for the SharePoint / OneDrive for Business v2.0 REST API (ISharePointClient, 004) on
// the tenant's service endpoint https://127.0.0.1:<port>/<kind>, kind "sharepoint" or "onedrive".
// Sites are the folders of <root>/<kind> ("root" is the tenant's root site), drives the folders of
// a site, items what lies below. Routes (all below /<kind>):
//   GET  /_api/v2.0/sites?search=*, /sites/{site}, /sites/{site}/drive, /sites/{site}/drives
//   GET  /_api/v2.0/drives/{driveId}, /drives/{driveId}/root, /drives/{driveId}/root/children
//   for /_api/v2.0/drives/{driveId}/items/{itemId} and /_api/v2.0/sites/{site}/drive/items/{itemId}
//   (itemId "root" is the drive's root folder):
//     GET the item, GET /children, GET /content, GET /permissions, POST /children (a new folder),
//     PUT {itemId}:/{name}:/content (upload a file into the folder)
//   GET  /_api/web/sitegroups/getbyid({id})/users and /sites/{site}/_api/web/... (site group members)
//   GET  /_layouts/15/download.aspx?id=..&tempauth=.. (a file's signed download URL, no token)
using System.Text.Json.Nodes;

namespace ixvoTra.Sync.Stubs.CloudStorages;

internal static class SharePointApi
{
    public static void Map(WebApplication app, Store store, string kind)
    {
        // Any non-empty bearer token is let through, whereas SharePoint checks the token and
        // rejects one that is not valid.
        var api = Store.Api(app, "/" + kind);
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/{kind}";

        // A drive is "<site>/<drive>"; the default drive is "Documents" where there is one, else
        // the site's first.
        bool IsDrive(string? path) => path is not null && path.Split('/').Length == 2 && store.IsFolder(kind, path);
        string? DefaultDrive(string site) => !store.IsFolder(kind, site) ? null
            : IsDrive(Store.Combine(site, "Documents")) ? Store.Combine(site, "Documents")
            : store.Children(kind, site).Where(c => c.IsFolder).Select(c => c.Path).FirstOrDefault();

        string WebUrl(HttpRequest r, string path)
        {
            var segments = path.Split('/');
            var site = segments[0] == "root" ? Base(r) : $"{Base(r)}/sites/{Uri.EscapeDataString(segments[0])}";
            return string.Join("/", [site, .. segments.Skip(1).Select(Uri.EscapeDataString)]);
        }

        // The site id is the bare folder name, not the comma-separated host name and two GUIDs
        // that SharePoint gives as a site id.
        JsonObject Site(HttpRequest r, string site) => new()
        {
            ["id"] = site, ["name"] = site, ["title"] = site, ["webUrl"] = WebUrl(r, site),
            ["createdDateTime"] = store.Modified(kind, site)
        };

        JsonObject Drive(HttpRequest r, string drive) => new()
        {
            ["id"] = Store.Id(drive), ["name"] = drive.Split('/')[1], ["webUrl"] = WebUrl(r, drive),
            ["driveType"] = kind == "onedrive" ? "business" : "documentLibrary", ["createdDateTime"] = store.Modified(kind, drive)
        };

        JsonObject Item(HttpRequest r, string path)
        {
            var isDrive = IsDrive(path);
            var item = new JsonObject
            {
                ["id"] = Store.Id(path), ["name"] = isDrive ? "root" : Path.GetFileName(path), ["webUrl"] = WebUrl(r, path),
                ["createdDateTime"] = store.Modified(kind, path),
                ["parentReference"] = new JsonObject { ["id"] = isDrive ? null : Store.Id(Store.Parent(path)), ["driveId"] = Store.Id(string.Join("/", path.Split('/').Take(2))) }
            };
            if (store.IsFolder(kind, path))
                item["folder"] = new JsonObject { ["childCount"] = store.Children(kind, path).Count() };
            else
            {
                item["file"] = new JsonObject();
                item["@content.downloadUrl"] = $"{Base(r)}/_layouts/15/download.aspx?id={Store.Id(path)}&tempauth={store.Sign(kind + path)}";
            }

            return item;
        }

        // Each collection is sent whole with no @odata.nextLink, while SharePoint splits large
        // collections into pages linked that way.
        IResult Page(IEnumerable<JsonNode?> values) => Results.Json(new JsonObject { ["value"] = new JsonArray([.. values]) });

        // The search query value is ignored and every site folder is listed, whereas SharePoint
        // returns only the sites that match the search text.
        api.MapGet("/_api/v2.0/sites", (HttpRequest r) =>
            Page(store.Children(kind, "").Where(c => c.IsFolder).Select(c => Site(r, c.Path))));
        api.MapGet("/_api/v2.0/sites/{site}", (HttpRequest r, string site) =>
            IsSite(site) ? Results.Json(Site(r, site)) : Store.NotFound());
        api.MapGet("/_api/v2.0/sites/{site}/drive", (HttpRequest r, string site) =>
            DefaultDrive(site) is { } drive ? Results.Json(Drive(r, drive)) : Store.NotFound());
        api.MapGet("/_api/v2.0/sites/{site}/drives", (HttpRequest r, string site) =>
            IsSite(site) ? Page(store.Children(kind, site).Where(c => c.IsFolder).Select(c => Drive(r, c.Path))) : Store.NotFound());
        api.MapGet("/_api/v2.0/drives/{driveId}", (HttpRequest r, string driveId) =>
            IsDrive(Store.PathOf(driveId)) ? Results.Json(Drive(r, Store.PathOf(driveId)!)) : Store.NotFound());
        api.MapGet("/_api/v2.0/drives/{driveId}/root", (HttpRequest r, string driveId) =>
            IsDrive(Store.PathOf(driveId)) ? Results.Json(Item(r, Store.PathOf(driveId)!)) : Store.NotFound());
        api.MapGet("/_api/v2.0/drives/{driveId}/root/children", (HttpRequest r, string driveId) =>
            IsDrive(Store.PathOf(driveId)) ? Page(store.Children(kind, Store.PathOf(driveId)!).Select(c => Item(r, c.Path))) : Store.NotFound());

        bool IsSite(string site) => site.Length > 0 && !site.Contains('/') && store.IsFolder(kind, site);

        // The item's path, when it lies in the drive the route names.
        string? ItemPath(HttpContext context)
        {
            var values = context.Request.RouteValues;
            var drive = values["driveId"] is string driveId ? Store.PathOf(driveId) : DefaultDrive((string)values["site"]!);
            if (!IsDrive(drive) || values["itemId"] is not string itemId)
                return null;
            var path = itemId == "root" ? drive : Store.PathOf(itemId);
            return path is not null && (path == drive || path.StartsWith(drive + "/")) && store.Exists(kind, path) ? path : null;
        }

        foreach (var items in new[] { Store.Api(app, $"/{kind}/_api/v2.0/drives/{{driveId}}/items"), Store.Api(app, $"/{kind}/_api/v2.0/sites/{{site}}/drive/items") })
        {
            items.MapGet("/{itemId}", (HttpContext c) => ItemPath(c) is { } path ? Results.Json(Item(c.Request, path)) : Store.NotFound());
            items.MapGet("/{itemId}/children", (HttpContext c) =>
                ItemPath(c) is { } path && store.IsFolder(kind, path) ? Page(store.Children(kind, path).Select(child => Item(c.Request, child.Path))) : Store.NotFound());
            items.MapGet("/{itemId}/content", (HttpContext c) =>
                ItemPath(c) is { } path && store.IsFile(kind, path) ? Results.File(store.Full(kind, path)!, "application/octet-stream") : Store.NotFound());
            items.MapGet("/{itemId}/permissions", (HttpContext c) =>
                ItemPath(c) is { } path ? Results.Json(new JsonObject { ["value"] = store.Lookup(kind, "items", path) ?? new JsonArray() }) : Store.NotFound());
            // The @microsoft.graph.conflictBehavior field is not read, so an existing name always
            // gets 409, while SharePoint can also rename or replace on request.
            items.MapPost("/{itemId}/children", async (HttpContext c) =>
            {
                var body = await c.Request.ReadFromJsonAsync<JsonObject>();
                if (ItemPath(c) is not { } parent || !store.IsFolder(kind, parent))
                    return Store.NotFound();
                var name = (string?)body?["name"] ?? string.Empty;
                if (!Store.IsName(name) || store.Full(kind, Store.Combine(parent, name)) is not { } full)
                    return Store.Error(400, "The name is not valid.");
                if (Path.Exists(full))
                    return Store.Error(409, "An item with the same name already exists.");
                Directory.CreateDirectory(full);
                return Results.Json(Item(c.Request, Store.Combine(parent, name)), statusCode: 201);
            });
            items.MapPut("/{itemId}:/{name}:/content", async (HttpContext c, string name) =>
            {
                if (ItemPath(c) is not { } parent || !store.IsFolder(kind, parent))
                    return Store.NotFound();
                var path = Store.Combine(parent, name);
                if (!Store.IsName(name) || store.Full(kind, path) is not { } full || Directory.Exists(full))
                    return Store.Error(400, "The name is not valid.");
                var existed = File.Exists(full);
                await File.WriteAllBytesAsync(full, await Store.ReadBytes(c.Request));
                return Results.Json(Item(c.Request, path), statusCode: existed ? 200 : 201);
            });
        }

        IResult SiteGroupUsers(string site, string groupId) => IsSite(site)
            ? Results.Json(new JsonObject { ["d"] = new JsonObject { ["results"] = store.Lookup(kind, "siteGroups", $"{site}/{groupId}", false) ?? new JsonArray() } })
            : Store.NotFound();
        api.MapGet("/_api/web/sitegroups/getbyid({groupId})/users", (string groupId) => SiteGroupUsers("root", groupId));
        api.MapGet("/sites/{site}/_api/web/sitegroups/getbyid({groupId})/users", (string site, string groupId) => SiteGroupUsers(site, groupId));

        app.MapGet($"/{kind}/_layouts/15/download.aspx", (string id, string? tempauth) =>
            Store.PathOf(id) is { } path && store.IsSigned(kind + path, tempauth) && store.IsFile(kind, path)
                ? Results.File(store.Full(kind, path)!, "application/octet-stream", Path.GetFileName(path))
                : Store.Error(403, "The link is not valid."));
    }
}
