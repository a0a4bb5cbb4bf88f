using System.Runtime.CompilerServices;

namespace BrireLio.Tests;

/// <summary>
/// One data root for the whole test run, set before any service class reads ServicePaths, so
/// tests never touch the machine's own service files.
/// </summary>
internal static class TestEnvironment
{
    internal static string DataRoot { get; } =
        Path.Combine(Path.GetTempPath(), "brirelio-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("BRIRELIO_DATA_ROOT", DataRoot);
    }
}
