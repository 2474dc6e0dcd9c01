/*
 * Holds the base address string for the gRPC connection.
 */
namespace ixvoTra.Sync.UI.Config;

internal class GrpcConfig
{
    public string BaseUrl { get; init; } = null!;
}
