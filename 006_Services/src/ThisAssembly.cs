#pragma warning disable

/// <summary>
/// The values from bin/Release/.NETCoreApp/version.json.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>
    /// The version string suitable for display to end users.
    /// </summary>
    internal const string AssemblyInformationalVersion = @"1.32.85+c2c69b1741";

    /// <summary>
    /// Gets the build configuration (e.g. Debug or Release).
    /// </summary>
    internal const string AssemblyConfiguration = @"Release";

    /// <summary>
    /// Gets the file version.
    /// </summary>
    internal const string AssemblyFileVersion = @"1.32.85.49862";

    /// <summary>
    /// Gets the assembly version.
    /// </summary>
    internal const string AssemblyVersion = @"1.32.0.0";

    /// <summary>
    /// Gets the version control system revision ID.
    /// </summary>
    internal const string GitCommitId = @"c2c69b17412dad5d3433bc0cc91c3451d084153e";

    /// <summary>
    /// The date and time (UTC) of this commit.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639316484800000000L, System.DateTimeKind.Utc);

    /// <summary>
    /// The date and time (UTC) of the creation of this commit, according to the author.
    /// </summary>
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639316484800000000L, System.DateTimeKind.Utc);

    /// <summary>
    /// Gets whether the version information was produced from official build tasks. Potentially useful for distinguishing build outputs between public and developer builds.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// Gets whether the version specifies a prerelease. Potentially useful for distinguishing build outputs between release and prerelease builds.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// The name of the assembly being compiled
    /// </summary>
    internal const string AssemblyName = @"ixvoTra.Sync.Host.Common";

    /// <summary>
    /// The title of the assembly being compiled
    /// </summary>
    internal const string AssemblyTitle = @"ixvoTra.Sync.Host.Common";

    /// <summary>
    /// The root namespace of the assembly being compiled
    /// </summary>
    internal const string RootNamespace = @"ixvoTra.Sync.Host.Common";
}
