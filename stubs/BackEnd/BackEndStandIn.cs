// The back-end server's REST routes and hub as the program's IFetchClient, IFetchSharedClient and
// FetchHub call them, and the stand-in's test routes (see Program.cs). Enums travel as numbers:
// the program's serializer has no string-enum converter, so none is added here either.
using System.Text.Json;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.Storages;
using Microsoft.AspNetCore.SignalR;

namespace ixvoTra.Sync.Stubs.BackEnd;

public static class BackEndStandIn
{
    /// <summary>
    /// Server:FileHubUrl is the base address followed by this path.
    /// </summary>
    public const string HubPath = "/hubs/fetch";

    /// <summary>
    /// ApplicationConstants.InstanceIdHeaderName of the program.
    /// </summary>
    public const string InstanceIdHeaderName = "X-ixvoTra-Instance-Id";

    /// <summary>
    /// Builds the stand-in with its own appsettings.json (copied to BackEnd/ beside the assembly);
    /// args override it (--urls, --StandIn:Users:0:Email=...), and a non-null url overrides both.
    /// </summary>
    public static WebApplication Build(string? url, params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = Path.Combine(AppContext.BaseDirectory, "BackEnd")
        });
        if (url is not null)
        {
            builder.WebHost.UseUrls(url);
        }

        var settings = builder.Configuration.GetSection("StandIn").Get<StandInSettings>() ?? new StandInSettings();
        builder.Services.AddSingleton(new StandInState(settings));
        // Log files and message contents come back whole as hub results.
        builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = null);

        var app = builder.Build();
        var state = app.Services.GetRequiredService<StandInState>();

        // The back-end's routes and hub take only a bearer token this stand-in issued; the hub also
        // needs the program's instance id.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api") || path.StartsWithSegments(HubPath))
            {
                if (state.UserOf(context.Request.Headers.Authorization) is not { } user)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                if (path.StartsWithSegments(HubPath)
                    && !Guid.TryParse(context.Request.Headers[InstanceIdHeaderName], out _))
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await context.Response.WriteAsync($"The {InstanceIdHeaderName} header is missing.");
                    return;
                }

                context.Items[nameof(StandInUser)] = user;
            }

            await next(context);
        });

        app.MapHub<AgentHub>(HubPath);
        MapBackEnd(app.MapGroup("/api/app"), state);
        app.MapSignIn(state);
        MapTestRoutes(app, state);
        return app;
    }

    private static StandInUser UserOf(HttpContext context) => (StandInUser)context.Items[nameof(StandInUser)]!;

    private static void MapBackEnd(RouteGroupBuilder api, StandInState state)
    {
        // GetListInput carries no paging: the whole list is returned. Other users' storages are
        // seen once published.
        api.MapGet("/storages", (HttpContext context) =>
        {
            var user = UserOf(context);
            lock (state)
            {
                return state.Storages.Values.Where(s => s.UserId == user.Id || s.IsPublic).ToList();
            }
        });

        // Both objects are always sent; no licence feature is granted.
        api.MapGet("/users/profile", (HttpContext context) =>
        {
            var user = UserOf(context);
            return new UserProfile
            {
                Email = user.Email,
                Id = user.Id,
                ExtraProperties = new ExtraProperties
                {
                    Permissions = user.Permissions,
                    LicenseFeatures = new LicenseFeatures()
                }
            };
        });

        api.MapPost("/file-system-storage", (HttpContext context, CreateFileSystemStorageInput input) =>
        {
            var user = UserOf(context);
            if (!user.Permissions.StorageCreate)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            if (string.IsNullOrWhiteSpace(input.Path))
            {
                return Results.BadRequest("A path is required.");
            }

            // The root folder id is the Base64 of {"ComputerName","Path"}, which the program
            // decodes back into the folder path.
            var folderId = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
                new { ComputerName = input.ComputerName ?? "", input.Path }));
            var trimmed = input.Path.TrimEnd('/', '\\');
            var name = trimmed[(trimmed.LastIndexOfAny(['/', '\\']) + 1)..];
            var id = Guid.NewGuid();
            var storage = new StorageDto
            {
                Id = id,
                UserId = user.Id,
                OwnerUser = user.Email,
                Status = StorageStatus.Online,
                Type = StorageType.FileSystem,
                SyncInstanceId = input.SyncInstanceId,
                RootFolder = new StorageInfoFolderDto
                {
                    Id = folderId,
                    Name = name.Length > 0 ? name : input.Path,
                    StorageId = id,
                    StorageType = StorageType.FileSystem,
                    IsRootFolder = true
                },
                FoldersIndexingInterval = TimeSpan.FromDays(1),
                FoldersIndexingScanStartTime = new TimeOnly(2, 0),
                MessagesIndexingInterval = TimeSpan.FromDays(1),
                MessagesIndexingScanStartTime = new TimeOnly(2, 0)
            };
            lock (state)
            {
                state.Storages[id] = storage;
            }

            return Results.Ok(storage);
        });

        api.MapDelete("/storages/{id:guid}", (HttpContext context, Guid id) =>
            ChangeOwnStorage(context, state, id, UserOf(context).Permissions.StorageDelete,
                storage => state.Storages.Remove(storage.Id)));

        api.MapPost("/storages/publish/{storageId:guid}", (HttpContext context, Guid storageId) =>
            ChangeOwnStorage(context, state, storageId, UserOf(context).Permissions.StoragePublish,
                storage => storage.IsPublic = true));

        api.MapPost("/storages/unpublish/{storageId:guid}", (HttpContext context, Guid storageId) =>
            ChangeOwnStorage(context, state, storageId, UserOf(context).Permissions.StoragePublish,
                storage => storage.IsPublic = false));

        // The callers send the whole setting; a schedule field left null keeps its value.
        api.MapPut("/storages/storage", (HttpContext context, UpdateStorageDto dto) =>
        {
            var user = UserOf(context);
            lock (state)
            {
                if (!state.Storages.TryGetValue(dto.StorageId, out var storage) || storage.UserId != user.Id)
                {
                    return new ResultDto<StorageDto> { Errors = ["The storage does not exist or is not yours."] };
                }

                storage.CustomName = dto.CustomName;
                storage.SyncInstanceId = dto.SyncInstanceId;
                storage.FolderDepthToConsider = dto.FolderDepthToConsider;
                storage.FoldersIndexingIsEnable = dto.FoldersIndexingIsEnable ?? storage.FoldersIndexingIsEnable;
                storage.FoldersIndexingInterval = dto.FoldersIndexingInterval ?? storage.FoldersIndexingInterval;
                storage.FoldersIndexingScanStartTime = dto.FoldersIndexingScanStartTime ?? storage.FoldersIndexingScanStartTime;
                storage.FoldersIndexingLastSuccessfulScanAt = dto.FoldersIndexingLastSuccessfulScanAt ?? storage.FoldersIndexingLastSuccessfulScanAt;
                storage.MessagesIndexingIsEnable = dto.MessagesIndexingIsEnable ?? storage.MessagesIndexingIsEnable;
                storage.MessagesIndexingInterval = dto.MessagesIndexingInterval ?? storage.MessagesIndexingInterval;
                storage.MessagesIndexingScanStartTime = dto.MessagesIndexingScanStartTime ?? storage.MessagesIndexingScanStartTime;
                storage.MessagesIndexingLastSuccessfulScanAt = dto.MessagesIndexingLastSuccessfulScanAt ?? storage.MessagesIndexingLastSuccessfulScanAt;
                return new ResultDto<StorageDto>(storage);
            }
        });

        // A queued message or attachment stays queued until the program completes it. File-system
        // destinations need no storage token, and no licence feature is granted.
        api.MapGet("/file-system-storage/saved-messages", (HttpContext context) =>
        {
            var user = UserOf(context);
            lock (state)
            {
                return new SavedMessageAggregateDto
                {
                    SavedMessages = state.SavedMessages.Where(m => m.UserId == user.Id).ToList(),
                    Rules = user.Rules,
                    AccessTokens = state.Storages.Values.Where(s => s.UserId == user.Id && s.Type != StorageType.FileSystem)
                        .Select(s => new StorageAccessTokenDto
                        {
                            StorageId = s.Id, StorageType = s.Type, ServiceEndpoint = s.ServiceEndpoint,
                            AccessToken = user.IntegrationTokens.GetValueOrDefault(IntegrationOf(s.Type).ToString())
                        }).ToList(),
                    Features = []
                };
            }
        });

        api.MapGet("/file-system-storage/saved-attachments", (HttpContext context) =>
        {
            var user = UserOf(context);
            lock (state)
            {
                return new ListResultDto<SavedAttachmentDto>
                {
                    Items = state.SavedAttachments.Where(a => a.UserId == user.Id).Select(a => a.Attachment).ToList()
                };
            }
        });

        api.MapPost("/file-system-storage/{id:guid}/complete-download-attachment", (HttpContext context, Guid id) =>
        {
            var user = UserOf(context);
            int removed;
            lock (state)
            {
                removed = state.SavedAttachments.RemoveAll(a => a.UserId == user.Id && a.Attachment.Id == id);
            }

            state.Record("CompleteDownloadAttachment", user.Id, null, id);
            return removed > 0 ? Results.NoContent() : Results.NotFound();
        });

        api.MapPost("/file-system-storage/complete-download-message", (HttpContext context, JsonElement input) =>
        {
            var user = UserOf(context);
            if (!input.TryGetProperty("id", out var idElement) || !idElement.TryGetGuid(out var id))
            {
                return Results.BadRequest("An id is required.");
            }

            int removed;
            lock (state)
            {
                removed = state.SavedMessages.RemoveAll(m => m.UserId == user.Id && m.Id == id);
            }

            state.Record("CompleteDownloadMessage", user.Id, null, input);
            return removed > 0 ? Results.NoContent() : Results.NotFound();
        });

        // The names UserOptionsDto reads; an option the user has not set is null.
        api.MapGet("/user-options", (HttpContext context) =>
        {
            var months = UserOf(context).RetentionPeriodInMonths;
            return new
            {
                syncMessageEventsRetention = months is null ? null : new { option = new { retentionPeriodInMonths = months.Value } }
            };
        });

        // The mail-folder templates of a cloud storage (PUT /test/folder-paths); none until set.
        api.MapGet("/user-options/cloud-storage-folder-paths-option-by-storage-id/{storageId:guid}",
            (HttpContext context, Guid storageId) =>
            {
                lock (state)
                {
                    return VisibleStorage(context, state, storageId) is null
                        ? Results.NotFound()
                        : Results.Ok(state.FolderPaths.GetValueOrDefault(storageId) ?? []);
                }
            });

        // Refit reads these answers as the raw body; an empty body means no token.
        api.MapGet("/account/token-by-integration-type", (HttpContext context, AccountIntegrationType integrationType) =>
            Results.Text(UserOf(context).IntegrationTokens.GetValueOrDefault(integrationType.ToString()) ?? "", "text/plain"));

        // A file-system storage belongs to no linked account, so it has no token; a cloud storage
        // has the token of its account.
        api.MapGet("/account/token-by-storage-id/{storageId:guid}", (HttpContext context, Guid storageId) =>
            VisibleStorage(context, state, storageId) is not { } storage ? Results.NotFound()
            : Results.Text(storage.Type == StorageType.FileSystem ? "" : UserOf(context).IntegrationTokens.GetValueOrDefault(IntegrationOf(storage.Type).ToString()) ?? "", "text/plain"));
    }

    /// <summary>
    /// The linked account a cloud storage belongs to: OneDrive for Business is reached through the
    /// SharePoint account, as the program's SharePoint client asks.
    /// </summary>
    private static AccountIntegrationType IntegrationOf(StorageType type) => type switch
    {
        StorageType.Autodesk => AccountIntegrationType.Autodesk,
        StorageType.Egnyte => AccountIntegrationType.Egnyte,
        StorageType.Google => AccountIntegrationType.Google,
        _ => AccountIntegrationType.SharePoint
    };

    private static StorageDto? VisibleStorage(HttpContext context, StandInState state, Guid storageId)
    {
        var user = UserOf(context);
        lock (state)
        {
            return state.Storages.TryGetValue(storageId, out var storage) && (storage.UserId == user.Id || storage.IsPublic)
                ? storage
                : null;
        }
    }

    /// <summary>
    /// Only the owner with the permission may change a storage.
    /// </summary>
    private static IResult ChangeOwnStorage(HttpContext context, StandInState state, Guid storageId, bool permitted,
        Action<StorageDto> change)
    {
        lock (state)
        {
            if (!state.Storages.TryGetValue(storageId, out var storage))
            {
                return Results.NotFound();
            }

            if (!permitted || storage.UserId != UserOf(context).Id)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            change(storage);
            return Results.NoContent();
        }
    }

    private static void MapTestRoutes(WebApplication app, StandInState state)
    {
        // Body: a JSON array of the method's arguments (none when empty). The answer is the
        // program's result; with noResult=true the method is only sent, as for handlers that return
        // nothing. The latest connected program is asked.
        app.MapPost("/test/hub/{method}", async (string method, bool? noResult, HttpRequest request,
            IHubContext<AgentHub> hub, CancellationToken cancellationToken) =>
        {
            ConnectedProgram? program;
            lock (state)
            {
                program = state.Programs.LastOrDefault();
            }

            if (program is null)
            {
                return Results.NotFound("No program is connected to the hub.");
            }

            var body = await new StreamReader(request.Body).ReadToEndAsync(cancellationToken);
            var arguments = string.IsNullOrWhiteSpace(body)
                ? []
                : JsonSerializer.Deserialize<JsonElement[]>(body)!.Cast<object?>().ToArray();
            var client = hub.Clients.Client(program.ConnectionId);
            if (noResult == true)
            {
                await client.SendCoreAsync(method, arguments, cancellationToken);
                return Results.Accepted();
            }

            try
            {
                return Results.Json(await client.InvokeCoreAsync<JsonElement>(method, arguments, cancellationToken));
            }
            catch (HubException exception)
            {
                return Results.Problem(exception.Message, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        app.MapGet("/test/events", (string? kind) =>
        {
            lock (state)
            {
                return state.Events.Where(e => kind is null || e.Kind == kind).ToList();
            }
        });

        // Tokens for a configured user (the first when no e-mail is given), as /connect/token
        // answers them, for seeding a program's settings file without a browser.
        app.MapPost("/test/token", (string? email) =>
        {
            var user = state.Settings.Users.FirstOrDefault(u =>
                email is null || string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            return user is null ? Results.NotFound() : Results.Json(state.IssueTokens(user.Id));
        });

        // A cloud storage as the server holds one once a user has linked the account: of any type,
        // with its service endpoint and root folder, for the first user; token is the linked
        // account's token.
        app.MapPost("/test/storages", (string? token, StorageDto storage) =>
        {
            var user = state.Settings.Users.FirstOrDefault();
            if (user is null)
            {
                return Results.NotFound();
            }

            storage.Id = Guid.NewGuid();
            storage.UserId = user.Id;
            storage.OwnerUser = user.Email;
            storage.Status = StorageStatus.Online;
            if (storage.RootFolder is not null)
            {
                storage.RootFolder.StorageId = storage.Id;
                storage.RootFolder.StorageType = storage.Type;
                storage.RootFolder.IsRootFolder = true;
            }

            lock (state)
            {
                state.Storages[storage.Id] = storage;
                if (token is not null)
                {
                    user.IntegrationTokens[IntegrationOf(storage.Type).ToString()] = token;
                }
            }

            return Results.Ok(storage);
        });

        app.MapPost("/test/saved-messages", (SaveMessageDto message) =>
        {
            lock (state)
            {
                state.SavedMessages.Add(message);
            }

            return Results.NoContent();
        });

        app.MapPost("/test/saved-attachments", (Guid userId, SavedAttachmentDto attachment) =>
        {
            lock (state)
            {
                state.SavedAttachments.Add((userId, attachment));
            }

            return Results.NoContent();
        });

        app.MapPut("/test/folder-paths/{storageId:guid}", (Guid storageId, List<string> paths) =>
        {
            lock (state)
            {
                state.FolderPaths[storageId] = paths;
            }

            return Results.NoContent();
        });

        // The user's filing rules, as the back-end's rule settings hand them out with the queue.
        app.MapPut("/test/rules", (Guid userId, List<PathRuleDto> rules) =>
        {
            lock (state)
            {
                if (state.Settings.Users.FirstOrDefault(u => u.Id == userId) is not { } user)
                {
                    return Results.NotFound();
                }

                user.Rules = rules;
            }

            return Results.NoContent();
        });
    }
}
