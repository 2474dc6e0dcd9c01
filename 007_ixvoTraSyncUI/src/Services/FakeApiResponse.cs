/*
 * Stands in for an HTTP response where an interface demands one but the work was done over gRPC.
 * Both success flags report true, and every other member throws NotSupportedException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using Refit;

namespace ixvoTra.Sync.UI.Services;

internal class FakeApiResponse : IApiResponse
{
    public HttpResponseHeaders Headers => throw new NotSupportedException();

    public HttpContentHeaders ContentHeaders => throw new NotSupportedException();

    public bool IsSuccessStatusCode => true;

    public HttpStatusCode StatusCode => throw new NotSupportedException();

    public string? ReasonPhrase => throw new NotSupportedException();

    public HttpRequestMessage RequestMessage => throw new NotSupportedException();

    public Version Version => throw new NotSupportedException();

    public ApiException Error => throw new NotSupportedException();

    public bool IsSuccessful => true;

    public bool IsReceived => throw new NotSupportedException();

    /// <summary>
    /// The explicit interface members forward to the public ones, so reading the status code or the
    /// error through IApiResponse also throws.
    /// </summary>
    HttpStatusCode? IApiResponse.StatusCode => StatusCode;

    ApiExceptionBase IApiResponse.Error => Error;

    /// <summary>
    /// Holds no resources, so disposing does nothing.
    /// </summary>
    public void Dispose()
    {
    }

    public bool HasRequestError([MaybeNullWhen(false)] out ApiRequestException? error)
    {
        throw new NotSupportedException();
    }

    public bool HasResponseError([MaybeNullWhen(false)] out ApiException? error)
    {
        throw new NotSupportedException();
    }
}
