namespace ixvoTra.Sync.Application;

/// <summary>
/// Server endpoints; init-only, so they are fixed once built.
/// </summary>
public class ServerConfig
{
    public string BaseUrl { get; init; }
    public string FileHubUrl { get; init; }
    public string ManagerUrl { get; init; }

    /// <summary>
    /// The mail API and Autodesk API base addresses; the public services unless set.
    /// </summary>
    public string GraphUrl { get; init; } = "https://graph.microsoft.com/";
    public string AutodeskUrl { get; init; } = "https://developer.api.autodesk.com/";
}
