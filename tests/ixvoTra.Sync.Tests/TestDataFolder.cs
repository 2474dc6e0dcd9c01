using System.Runtime.CompilerServices;
using Xunit;

// The program keeps its data under one per-user folder chosen by environment, so the test classes
// that start a host run one after another, each pointing that folder at its own root.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixvoTra.Sync.Tests;

/// <summary>
/// A fresh per-user data folder, set before any test starts, so no test reads what an earlier run
/// (or the real user) left; a host fixture may point it at a root of its own.
/// </summary>
internal static class TestDataFolder
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixvotra-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }
}
