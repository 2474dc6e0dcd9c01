namespace ixvoTra.Sync.Application;

/// <summary>
/// Server endpoints; init-only, so they are fixed once built.
/// </summary>
public class ServerConfig
{
    public string BaseUrl { get; init; }
    public string FileHubUrl { get; init; }
    public string ManagerUrl { get; init; }
}
