using System.Runtime.CompilerServices;

// Every test shares the one settings folder below, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MiteVio.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the per-user application-data folders (settings and logs) at a fresh temporary folder
    /// before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var root = Path.Combine(Path.GetTempPath(), "MiteVio.Tests", Guid.NewGuid().ToString("N"));
        // GetFolderPath gives "" for a folder that does not exist, so both are made here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
    }
}
