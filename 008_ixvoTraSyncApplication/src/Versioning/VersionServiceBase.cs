using System.Reflection;

namespace ixvoTra.Sync.Application.Versioning;

/// <summary>
/// Holds the version of the running program, read from its entry assembly by SetVersion.
/// </summary>
public abstract class VersionServiceBase : IVersionService
{
    protected string _version = string.Empty;

    public abstract string GetCommonInfo();

    public virtual void SetVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? throw new InvalidOperationException("No entry assembly.");

        // The informational version is what the program shows; the assembly version is the
        // fallback when it is not set.
        _version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? assembly.GetName().Version?.ToString()
                   ?? string.Empty;
    }
}
