/*
 * Redirects an outgoing HTTP request to a tenant endpoint taken from its request options under
 * ServiceEndpoint. SendAsync reads the option and leaves the request untouched when the option is
 * missing or blank. Otherwise it checks that the value is an absolute HTTPS URL and rebuilds the
 * request URI with the endpoint's scheme, host, port and path prefix. Invalid input is logged as a
 * warning and thrown as an exception.
 */
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Storages.Handlers;

/// <summary>
/// Validates the tenant endpoint passed through a per-request option and
/// rewrites the request scheme, host, port and path prefix.
/// </summary>
public sealed class TenantEndpointHandler : DelegatingHandler
{
    public const string ServiceEndpointPropertyKey = "ServiceEndpoint";

    private static readonly HttpRequestOptionsKey<string> ServiceEndpointKey =
        new(ServiceEndpointPropertyKey);

    private readonly ILogger<TenantEndpointHandler> _logger;

    public TenantEndpointHandler(ILogger<TenantEndpointHandler> logger)
    {
        _logger = logger;
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (!TryGetServiceEndpoint(request, out var serviceEndpoint))
        {
            return base.SendAsync(request, cancellationToken);
        }

        if (request.RequestUri is null)
        {
            _logger.Warning("Service endpoint URL has not been updated. " +
                            $"ServiceEndpoint: \"{serviceEndpoint}\", RequestUri is null.");
            // A request that carries an endpoint but has no URI cannot be rewritten, so it fails
            // instead of being sent unchanged.
            throw new ArgumentNullException(nameof(request.RequestUri));
        }

        var serviceEndpointUri = ParseServiceEndpoint(serviceEndpoint, request.RequestUri);
        request.RequestUri = BuildRequestUri(request.RequestUri, serviceEndpointUri);

        return base.SendAsync(request, cancellationToken);
    }

    private static bool TryGetServiceEndpoint(
        HttpRequestMessage request,
        out string serviceEndpoint)
    {
        // An empty or whitespace value counts as absent, so the request passes through with its
        // original URI.
        if (request.Options.TryGetValue(ServiceEndpointKey, out serviceEndpoint!) &&
            !string.IsNullOrWhiteSpace(serviceEndpoint))
        {
            return true;
        }

        serviceEndpoint = string.Empty;

        return false;
    }

    private Uri ParseServiceEndpoint(string serviceEndpoint, Uri requestUri)
    {
        if (Uri.TryCreate(serviceEndpoint, UriKind.Absolute, out var serviceEndpointUri) &&
            serviceEndpointUri.Scheme == Uri.UriSchemeHttps)
        {
            return serviceEndpointUri;
        }

        _logger.Warning("Invalid service endpoint value. " +
                        $"ServiceEndpoint: \"{serviceEndpoint}\", RequestUri: \"{requestUri}\"");
        throw new ArgumentException("ServiceEndpoint must be an absolute HTTPS URL.", nameof(serviceEndpoint));
    }

    private static Uri BuildRequestUri(Uri requestUri, Uri serviceEndpointUri)
    {
        // Building from the request URI keeps its query and fragment while the origin and path are
        // replaced.
        var uriBuilder = new UriBuilder(requestUri)
        {
            Scheme = serviceEndpointUri.Scheme,
            Host = serviceEndpointUri.Host,
            Port = serviceEndpointUri.Port,
            Path = BuildPath(serviceEndpointUri.AbsolutePath, requestUri.AbsolutePath)
        };

        return uriBuilder.Uri;
    }

    private static string BuildPath(string serviceEndpointPath, string requestPath)
    {
        // Example: endpoint path /api/ trims to /api. Request path /v1/items then becomes
        // /api/v1/items, while /api or /api/v1 is kept as is.
        var endpointPath = serviceEndpointPath.TrimEnd('/');

        // An endpoint path that trims to empty, as with a bare host, leaves the request path
        // unchanged.
        if (string.IsNullOrEmpty(endpointPath) ||
            requestPath.Equals(endpointPath, StringComparison.OrdinalIgnoreCase) ||
            requestPath.StartsWith(endpointPath + "/", StringComparison.OrdinalIgnoreCase))
        {
            return requestPath;
        }

        return endpointPath + "/" + requestPath.TrimStart('/');
    }
}
