/*
 * Checks the handler chain that outgoing back-end requests pass through, and that the sync
 * instance id survives a restart. Tokens plays the token store: it returns its first token for an
 * ordinary call and its second for a forced refresh, and records each forceRefresh flag. Server
 * records the token, the instance-id header and the body of every request, and answers 200 only to
 * the token "new". Client nests InstanceIdHeaderHandler outside AuthHeaderHandler outside Server,
 * so the tests can see what each attempt, a resent one included, carried.
 */
using System.Net;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.Handlers;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Domain.OAuth;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ixvoTra.Sync.Tests.Application;

public class ServerRequestHandlersTests
{
    internal sealed class Tokens(params string?[] tokens) : IOAuthSettingsService
    {
        public readonly List<bool> Calls = [];

        public Task<string?> GetAccessToken(bool forceRefresh = false)
        {
            Calls.Add(forceRefresh);
            // Index 0 answers ordinary calls and index 1 forced refreshes, so new Tokens("old",
            // null) makes any refresh yield null.
            return Task.FromResult(tokens[forceRefresh ? 1 : 0]);
        }

        public Task SetOAuthInfo(OAuthInfo oAuthInfo) => throw new NotSupportedException();
        public Task Clear() => throw new NotSupportedException();
    }

    internal sealed class Identity : ISyncIdentityService
    {
        public readonly Guid Id = Guid.NewGuid();
        public Guid GetInstanceId() => Id;
        public Task<string> GetShortInstanceIdAsString() => throw new NotSupportedException();
    }

    /// <summary>
    /// The server: accepts only the token "new" and records what each request carried.
    /// </summary>
    private sealed class Server : HttpMessageHandler
    {
        public readonly List<(string? Token, string? InstanceId, string Body)> Requests = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = request.Headers.Authorization?.Parameter;
            // Single() throws unless the request carries exactly one instance-id header, so a
            // resent request with the header missing or doubled fails here.
            Requests.Add((token, request.Headers.GetValues(ApplicationConstants.InstanceIdHeaderName).Single(),
                await request.Content!.ReadAsStringAsync(cancellationToken)));
            // Any token other than "new", including none at all, gets 401.
            return new HttpResponseMessage(token == "new" ? HttpStatusCode.OK : HttpStatusCode.Unauthorized);
        }
    }

    private static HttpClient Client(IOAuthSettingsService tokens, Identity identity, Server server) =>
        // The order of the IFetchClient pipeline: instance id, then the token, then the server.
        new(new InstanceIdHeaderHandler(identity) { InnerHandler = new AuthHeaderHandler(tokens) { InnerHandler = server } });

    [Fact]
    public async Task RejectedTokenIsRefreshedAndTheRequestSentAgain()
    {
        var tokens = new Tokens("old", "new");
        var identity = new Identity();
        var server = new Server();

        var response = await Client(tokens, identity, server).PostAsync("http://127.0.0.1/api", new StringContent("body"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The expected order is one ordinary call, then one forced refresh after the 401.
        Assert.Equal([false, true], tokens.Calls);
        // Both attempts must carry the same instance id and a body that can still be read, the
        // second request resending the first's content.
        Assert.Equal([("old", identity.Id.ToString(), "body"), ("new", identity.Id.ToString(), "body")], server.Requests);
    }

    [Fact]
    public async Task WithoutARefreshedTokenTheRejectionStands()
    {
        var server = new Server();

        var response = await Client(new Tokens("old", null), new Identity(), server).PostAsync("http://127.0.0.1/api", new StringContent("body"));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // With a null refreshed token the server sees only the first request, and its 401 is what
        // the caller gets.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task InstanceIdIsKeptAcrossRestarts()
    {
        // Two services started one after the other stand for two runs of the program. The second
        // must read back the id the first stored, and the short form must be the first 8
        // characters of the Guid's default string.
        var first = new SyncIdentityService(NullLogger<SyncIdentityService>.Instance);
        await first.StartAsync(default);
        var restarted = new SyncIdentityService(NullLogger<SyncIdentityService>.Instance);
        await restarted.StartAsync(default);

        Assert.Equal(first.GetInstanceId(), restarted.GetInstanceId());
        Assert.Equal(first.GetInstanceId().ToString()[..8], await restarted.GetShortInstanceIdAsString());
    }
}
