// Stands in for the mail API (Microsoft Graph, https://graph.microsoft.com/), which no run or test
// may call. It serves the routes of IGraphClient (008) and IGraphSharedClient (005) under /v1.0,
// from plain in-memory state that a test puts in through /test/...:
//   GET  /v1.0/me/messages/{id}/$value                            a message's MIME content (.eml)
//   GET  /v1.0/me/messages/{messageId}/attachments/{id}/$value    an attachment's content
//   POST /v1.0/me/messages                                        creates a draft message
//   GET  /v1.0/groups/{groupId}/transitiveMembers, /owners        group look-ups, paged by next link
//   GET  /v1.0/users/{idOrUserPrincipalName}                      a user
//   PUT  /test/messages/{id} (.eml body), PUT /test/messages/{messageId}/attachments/{id} (content,
//   with its Content-Type), POST /test/users (a user or an array of users: id, mail, displayName,
//   userPrincipalName), PUT /test/groups/{groupId} ({displayName, mail, members: [ids], owners:
//   [ids]}; a member id may name another group), GET /test/drafts (the drafts created).
// The /v1.0 routes answer 401 without a non-empty bearer token, as the real API does.
// Start: dotnet run --project stubs/MailApi [--urls http://127.0.0.1:5070]; the program's base
// address for the mail API is then http://127.0.0.1:5070/ (the client paths begin with /v1.0).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace ixvoTra.Sync.Stubs.MailApi;

public static class Program
{
    public const string DefaultUrl = "http://127.0.0.1:5070";

    public static void Main(string[] args)
    {
        var urls = new ConfigurationBuilder().AddCommandLine(args).Build()["urls"];
        MailApiStandIn.Build(urls ?? DefaultUrl).Run();
    }
}

public static class MailApiStandIn
{
    private const int PageSize = 100;
    private const string UserType = "#microsoft.graph.user";
    private const string GroupType = "#microsoft.graph.group";

    private record Group(JsonObject Entity, List<string> Members, List<string> Owners);

    /// <summary>
    /// Builds the stand-in listening on the given URL (port 0 picks a free port; read app.Urls
    /// after start). Nothing from appsettings or the environment is read.
    /// </summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection([new("urls", url)]);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        var messages = new ConcurrentDictionary<string, byte[]>();
        var attachments = new ConcurrentDictionary<(string, string), (byte[] Content, string ContentType)>();
        var users = new ConcurrentDictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        var groups = new ConcurrentDictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
        var drafts = new ConcurrentQueue<JsonObject>();

        var test = app.MapGroup("/test");
        test.MapPut("/messages/{id}", async (string id, HttpRequest request) =>
        {
            messages[Key(id)] = await ReadBytes(request);
            return Results.NoContent();
        });
        test.MapPut("/messages/{messageId}/attachments/{attachmentId}", async (string messageId, string attachmentId, HttpRequest request) =>
        {
            attachments[(Key(messageId), Key(attachmentId))] = (await ReadBytes(request), request.ContentType ?? "application/octet-stream");
            return Results.NoContent();
        });
        test.MapPost("/users", (JsonNode body) =>
        {
            var list = body is JsonArray array ? array.OfType<JsonObject>().ToList() : [body.AsObject()];
            if (list.Any(u => string.IsNullOrEmpty((string?)u["id"])))
                return Error(400, "Every user needs an id.");
            foreach (var user in list)
                users[(string)user["id"]!] = user;
            return Results.NoContent();
        });
        test.MapPut("/groups/{groupId}", (string groupId, JsonObject body) =>
        {
            var members = Ids(body["members"]);
            var owners = Ids(body["owners"]);
            body.Remove("members");
            body.Remove("owners");
            body["id"] = Key(groupId);
            groups[Key(groupId)] = new Group(body, members, owners);
            return Results.NoContent();
        });
        test.MapGet("/drafts", () => Results.Json(drafts.ToArray()));

        var graph = app.MapGroup("/v1.0").AddEndpointFilter(async (context, next) =>
        {
            string? auth = context.HttpContext.Request.Headers.Authorization;
            return auth is not null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth[7..].Trim().Length > 0
                ? await next(context)
                : Error(401, "No access token.");
        });
        graph.MapGet("/me/messages/{id}/$value", (string id) =>
            messages.TryGetValue(Key(id), out var eml)
                ? Results.Bytes(eml, "message/rfc822")
                : Error(404, $"No message {Key(id)}."));
        graph.MapGet("/me/messages/{messageId}/attachments/{attachmentId}/$value", (string messageId, string attachmentId) =>
            attachments.TryGetValue((Key(messageId), Key(attachmentId)), out var attachment)
                ? Results.Bytes(attachment.Content, attachment.ContentType)
                : Error(404, $"No attachment {Key(attachmentId)} in message {Key(messageId)}."));
        graph.MapPost("/me/messages", (JsonObject? draft) =>
        {
            if (draft is null)
                return Error(400, "No draft in the request.");
            var id = Guid.NewGuid().ToString("N");
            draft["id"] = id;
            draft["conversationId"] = Guid.NewGuid().ToString("N");
            draft["createdDateTime"] = DateTime.UtcNow.ToString("O");
            draft["isDraft"] = true;
            drafts.Enqueue(draft);
            return Results.Json(draft, statusCode: 201);
        });
        graph.MapGet("/groups/{groupId}/transitiveMembers", (string groupId, HttpRequest request) =>
        {
            if (!groups.TryGetValue(Key(groupId), out var group))
                return GroupNotFound(groupId);

            // Members of nested groups are added after the group itself, each object once.
            List<JsonObject> found = [];
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { group.Entity["id"]!.GetValue<string>() };
            var pending = new Queue<string>(group.Members);
            while (pending.TryDequeue(out var memberId))
            {
                if (!seen.Add(memberId))
                    continue;
                if (users.TryGetValue(memberId, out var user))
                    found.Add(Project(user, request, UserType));
                else if (groups.TryGetValue(memberId, out var nested))
                {
                    found.Add(Project(nested.Entity, request, GroupType));
                    nested.Members.ForEach(pending.Enqueue);
                }
            }
            return Page(found, request);
        });
        graph.MapGet("/groups/{groupId}/owners", (string groupId, HttpRequest request) =>
            groups.TryGetValue(Key(groupId), out var group)
                ? Page(group.Owners.Where(users.ContainsKey).Select(id => Project(users[id], request, UserType)).ToList(), request)
                : GroupNotFound(groupId));
        graph.MapGet("/users/{userId}", (string userId, HttpRequest request) =>
        {
            var key = Key(userId);
            var user = users.TryGetValue(key, out var byId)
                ? byId
                : users.Values.FirstOrDefault(u => string.Equals((string?)u["userPrincipalName"], key, StringComparison.OrdinalIgnoreCase));
            return user is null
                ? Error(404, $"No user {key}.")
                : Results.Json(Project(user, request, null));
        });

        return app;
    }

    /// <summary>
    /// One page from $skiptoken on, with a next link that repeats $select while more remain.
    /// </summary>
    private static IResult Page(List<JsonObject> items, HttpRequest request)
    {
        int.TryParse(request.Query["$skiptoken"], out var skip);
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(PageSize).ToArray<JsonNode?>()) };
        if (skip + PageSize < items.Count)
        {
            var select = request.Query["$select"].ToString();
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?" +
                (select.Length > 0 ? $"$select={select}&" : "") + $"$skiptoken={skip + PageSize}";
        }
        return Results.Json(page);
    }

    /// <summary>
    /// A copy with only the properties named in $select (all without it), typed in a collection.
    /// </summary>
    private static JsonObject Project(JsonObject source, HttpRequest request, string? odataType)
    {
        var select = request.Query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
        var result = new JsonObject();
        if (odataType != null)
            result["@odata.type"] = odataType;
        foreach (var (name, value) in source)
        {
            if (select.Length == 0 || select.Contains(name, StringComparer.OrdinalIgnoreCase))
                result[name] = value?.DeepClone();
        }
        return result;
    }

    private static IResult GroupNotFound(string groupId) =>
        Error(404, $"No group {Key(groupId)}.");

    /// <summary>
    /// Callers read only the status; the text goes to their logs.
    /// </summary>
    private static IResult Error(int status, string message) => Results.Text(message, statusCode: status);

    private static List<string> Ids(JsonNode? node) =>
        node is JsonArray array ? array.Select(n => (string)n!).ToList() : [];

    // Ids may carry escaped characters ('/' stays escaped in a routed path segment).
    private static string Key(string id) => Uri.UnescapeDataString(id);

    private static async Task<byte[]> ReadBytes(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
