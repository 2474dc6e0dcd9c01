using ixvoTra.Sync.Application.SyncIdentities;

namespace ixvoTra.Sync.Application.Handlers;

/// <summary>
/// Adds this agent's instance id to every request to the server, the same header the hub
/// connection sends.
/// </summary>
public class InstanceIdHeaderHandler(ISyncIdentityService syncIdentityService) : DelegatingHandler
{
    private readonly ISyncIdentityService _syncIdentityService = syncIdentityService;

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken
    )
    {
        request.Headers.Remove(ApplicationConstants.InstanceIdHeaderName);
        request.Headers.Add(ApplicationConstants.InstanceIdHeaderName, _syncIdentityService.GetInstanceId().ToString());

        return base.SendAsync(request, cancellationToken);
    }
}
