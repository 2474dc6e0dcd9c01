using System.Net;
using System.Text.Json;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.HttpClients.Models.Graph;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Domain.HttpClients.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Xunit;

namespace ixvoTra.Sync.Tests.Application;

public class FetchClientTests
{
    /// <summary>
    /// Records each request with its body as text and answers every one with an empty 200.
    /// </summary>
    private sealed class Backend : HttpMessageHandler
    {
        public readonly List<(HttpRequestMessage Request, string Body)> Requests = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    private static ServiceProvider Program(Backend backend, ServerRequestHandlersTests.Identity identity)
    {
        // Only the base URL is configured; no request reaches it, because the backend replaces the
        // primary handler.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Server:BaseUrl"] = "http://127.0.0.1:5999/" })
            .Build();
        var services = new ServiceCollection()
            .AddCommonServices(configuration)
            .AddServerSideServices(configuration)
            .AddSingleton<IOAuthSettingsService>(new ServerRequestHandlersTests.Tokens("token"))
            .AddSingleton<ISyncIdentityService>(identity);
        // The backend answers in place of the network, behind the program's own handlers.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = backend));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A saved message's completion goes through the committed Refit client and the program's own
    /// registrations: the instance id and token ride along, and enums travel as numbers.
    /// </summary>
    [Fact]
    public async Task CompletionOfASavedMessageReachesTheBackendWithNumericEnums()
    {
        var identity = new ServerRequestHandlersTests.Identity();
        var backend = new Backend();
        await using var provider = Program(backend, identity);

        var messageId = Guid.NewGuid();
        await provider.GetRequiredService<IFetchClient>().CompleteDownloadMessage(new CompleteDownloadMessageInput
        {
            Id = messageId,
            Filed = true,
            Path = "/mail/Inbox/a.eml",
            TypeUploader = TypeUploader.Auto,
            FilingRuleMatches = [new FilingRuleMatch { PathRuleType = PathRuleUserOptionType.BracketRule, Matches = ["Inbox"] }],
            Status = UploadResultStatus.ErrorForbidden
        });

        // Exactly one request: the completion is sent once, with no extra calls.
        var (request, body) = Assert.Single(backend.Requests);
        Assert.Equal("http://127.0.0.1:5999/api/app/file-system-storage/complete-download-message", request.RequestUri!.ToString());
        Assert.Equal(identity.Id.ToString(), request.Headers.GetValues(ApplicationConstants.InstanceIdHeaderName).Single());
        Assert.Equal("token", request.Headers.Authorization?.Parameter);

        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(messageId, json.GetProperty("id").GetGuid());
        // GetInt32 throws unless the value is a JSON number, so enums sent by name fail here.
        Assert.Equal(2, json.GetProperty("typeUploader").GetInt32());
        Assert.Equal(3, json.GetProperty("status").GetInt32());
        var match = Assert.Single(json.GetProperty("filingRuleMatches").EnumerateArray());
        Assert.Equal(2, match.GetProperty("pathRuleType").GetInt32());
    }

    /// <summary>
    /// A draft goes to the mail API in that API's own JSON: the body type by name and the
    /// attachment typed as a file attachment, with the user's mail token.
    /// </summary>
    [Fact]
    public async Task DraftMessageIsSentInTheMailApiForm()
    {
        var backend = new Backend();
        await using var provider = Program(backend, new ServerRequestHandlersTests.Identity());

        await provider.GetRequiredService<IGraphClient>().CreateDraftMessage(new DraftMessageCreateRequest
        {
            Subject = "RE: Plans",
            Body = new BodyDto("<p>Hi</p>", BodyContentType.Html),
            ToRecipients = [new ToRecipientDto { EmailAddress = new EmailAddressDto("Ann", "ann@example.org") }],
            Attachments = [new AttachmentDto("a.txt", [1, 2, 3], "text/plain")]
        }, "outlook");

        var (request, body) = Assert.Single(backend.Requests);
        Assert.EndsWith("/v1.0/me/messages", request.RequestUri!.ToString());
        Assert.Equal("outlook", request.Headers.Authorization?.Parameter);

        var json = JsonDocument.Parse(body).RootElement;
        // Unlike the backend call, the mail API gets this enum as a lower-case name.
        Assert.Equal("html", json.GetProperty("body").GetProperty("contentType").GetString());
        Assert.Equal("ann@example.org", json.GetProperty("toRecipients")[0].GetProperty("emailAddress").GetProperty("address").GetString());
        var attachment = json.GetProperty("attachments")[0];
        Assert.Equal("#microsoft.graph.fileAttachment", attachment.GetProperty("@odata.type").GetString());
        // "AQID" is the base64 form of the bytes 1, 2, 3.
        Assert.Equal("AQID", attachment.GetProperty("contentBytes").GetString());
    }
}
