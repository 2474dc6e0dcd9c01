/*
 * Supplies gRPC deadlines ten seconds past the current UTC time, recomputed on each read.
 */
namespace ixvoTra.Sync.UI.Services;

internal static class GrpcClientDefaults
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    public static DateTime Deadline => DateTime.UtcNow.Add(DefaultTimeout);
}
