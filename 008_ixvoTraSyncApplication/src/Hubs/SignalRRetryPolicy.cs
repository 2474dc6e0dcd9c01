using Microsoft.AspNetCore.SignalR.Client;

namespace ixvoTra.Sync.Application.Hubs;

/// <summary>
/// Reconnects to the server hub without giving up: at once, then after 2, 10 and 30 seconds, then
/// once a minute for as long as the server stays away.
/// </summary>
internal class SignalRRetryPolicy : IRetryPolicy
{
    private static readonly TimeSpan[] Delays =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30)
    ];

    private static readonly TimeSpan MaximumDelay = TimeSpan.FromMinutes(1);

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return retryContext.PreviousRetryCount < Delays.Length
            ? Delays[retryContext.PreviousRetryCount]
            : MaximumDelay;
    }
}
