/*
 * Builds a Polly policy that retries responses with status 429 or 503 up to three times after the
 * first attempt. Each wait comes from the response's Retry-After header, given either as a delay
 * or as an absolute date. When the header is missing, zero or already past, the wait falls back to
 * ten seconds.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;
using Polly;

namespace ixvoTra.Sync.Shared.Policies;

public static class HttpPolicies
{
    private const int DefaultRetrySeconds = 10;
    private const int MaxRetries = 3;

    public static IAsyncPolicy<HttpResponseMessage> ThrottlingPolicy(ILogger logger)
    {
        return Policy<HttpResponseMessage>
            .HandleResult(r =>
                r.StatusCode == HttpStatusCode.TooManyRequests
                || r.StatusCode == HttpStatusCode.ServiceUnavailable
            )
            .WaitAndRetryAsync(
                retryCount: MaxRetries,
                sleepDurationProvider: (_, outcome, _) => GetRetryDelay(outcome.Result),
                onRetryAsync: (outcome, delay, attempt, _) =>
                {
                    logger.Warning(
                        $"Retry #{attempt} after {delay}. StatusCode: \"{outcome.Result?.StatusCode}\""
                    );
                    // The rejected response is disposed because a retry replaces it; after the
                    // last retry the final 429 or 503 is returned to the caller without being
                    // disposed.
                    outcome.Result?.Dispose();
                    return Task.CompletedTask;
                }
            );
    }

    private static TimeSpan GetRetryDelay(HttpResponseMessage response)
    {
        if (response == null)
        {
            return TimeSpan.FromSeconds(DefaultRetrySeconds);
        }

        var h = response.Headers.RetryAfter;
        if (h?.Delta is { } delay && delay > TimeSpan.Zero)
        {
            return delay;
        }

        if (h?.Date is not { } date)
        {
            return TimeSpan.FromSeconds(DefaultRetrySeconds);
        }

        // Example: a Retry-After date 30 seconds ahead gives a 30-second wait; a date already past
        // gives ten seconds.
        var wait = date - DateTimeOffset.UtcNow;
        return wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(DefaultRetrySeconds);
    }
}
