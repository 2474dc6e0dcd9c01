#pragma warning disable
namespace ixvoTra.Sync.WindowsService;

using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

/// <summary>Provides information about the compiled assembly.</summary>
/// <remarks>
/// This class contains all constants that are known at compile time.
/// For runtime information about the assembly, use <see cref="System.Reflection" /> APIs.
/// </remarks>
/// <devremarks>
/// The constants are typically populated by Nerdbank.GitVersioning.
/// If you're looking at auto-generated code that is stuffing values, check your Directory.Build.props
/// and ensure your Version element contains a '-' if it is a prerelease version,
/// and a '+' *before* the '-' if you do not want NB.GV to automatically append
/// the version height to it and make them unique on each build.
/// </devremarks>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147"), ExcludeFromCodeCoverage]
internal static class ThisAssembly {
	internal const string AssemblyInformationalVersion = "1.32.85+c2c69b1741";
	internal const string AssemblyConfiguration = "Release";
	internal const string AssemblyFileVersion = "1.32.85.49862";
	internal const string AssemblyName = "ixvoTra.Sync.WindowsService";
	internal const string AssemblyTitle = "ixvoTra.Sync.WindowsService";
	internal const string AssemblyVersion = "1.32.0.0";
	internal const string GitCommitId = "c2c69b17412dad5d3433bc0cc91c3451d084153e";
	internal static readonly DateTime GitCommitDate = new(639316484800000000L, DateTimeKind.Utc);
	internal static readonly DateTime GitCommitAuthorDate = new(639316484800000000L, DateTimeKind.Utc);
	internal const bool IsPrerelease = false;
	internal const bool IsPublicRelease = true;
	internal const string RootNamespace = "ixvoTra.Sync.WindowsService";
}
