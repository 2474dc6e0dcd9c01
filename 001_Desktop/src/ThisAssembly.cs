/// <summary>
/// Gets version information about this assembly.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>Gets the committer date of the commit the project was built from.</summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639316484800000000L, global::System.DateTimeKind.Utc);

    /// <summary>Gets the author date of the commit the project was built from.</summary>
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639316484800000000L, global::System.DateTimeKind.Utc);

    /// <summary>The build configuration, e.g. "Debug" or "Release".</summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>The product version information.</summary>
    internal const string AssemblyInformationalVersion = "1.32.85+c2c69b1741";

    /// <summary>The public version number of the assembly, without respect to SemVer.</summary>
    internal const string AssemblyFileVersion = "1.32.85.49862";

    /// <summary>The assembly name without any decoration.</summary>
    internal const string AssemblyName = "ixvoTra.Sync.UI.Desktop";

    /// <summary>The title given to the assembly.</summary>
    internal const string AssemblyTitle = "ixvoTra.Sync.UI.Desktop";

    /// <summary>The root namespace of all public APIs.</summary>
    internal const string RootNamespace = "ixvoTra.Sync.UI.Desktop";

    /// <summary>
    /// The version encoded in the assembly metadata.
    /// </summary>
    internal const string AssemblyVersion = "1.32.0.0";

    /// <summary>The full commit ID the project was built from.</summary>
    internal const string GitCommitId = "c2c69b17412dad5d3433bc0cc91c3451d084153e";

    /// <summary>
    /// A value indicating whether this is a pre-release build.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// A value indicating whether this build's version would be considered a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;
}
