/*
 * Providers' Refit clients made by Client send each request through SendAsync. It records the
 * request, then answers from Status first, then from Json, and otherwise returns 404 with the
 * route as its body.
 */
using System.Net;
using System.Text;

namespace ixvoTra.Sync.Tests.Storages;

/// <summary>
/// In-process HTTP answers for the providers' Refit clients: "METHOD path?query" (unescaped) to a
/// JSON body, or to a status code. Unknown routes answer 404. Requests are recorded.
/// </summary>
internal sealed class FakeApi : HttpMessageHandler
{
    public Dictionary<string, string> Json { get; } = new();
    public Dictionary<string, HttpStatusCode> Status { get; } = new();
    public List<(string Route, string? Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The key is unescaped, so "GET /a b?x=1" matches whether the client escaped the space or
        // not.
        var route = $"{request.Method} {Uri.UnescapeDataString(request.RequestUri!.PathAndQuery)}";
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((route, body));

        // A status entry hides a JSON entry for the same route and carries no body.
        if (Status.TryGetValue(route, out var status))
        {
            return new HttpResponseMessage(status) { RequestMessage = request };
        }

        return Json.TryGetValue(route, out var json)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json"), RequestMessage = request }
            : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent(route), RequestMessage = request };
    }

    /// <summary>
    /// Each call wraps this handler in a new HttpClient, so every client made from one FakeApi
    /// shares its tables and its request log.
    /// </summary>
    public T Client<T>(string baseAddress) => Refit.RestService.For<T>(new HttpClient(this) { BaseAddress = new Uri(baseAddress) });
}
