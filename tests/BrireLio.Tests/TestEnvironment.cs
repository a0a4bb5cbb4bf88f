using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrireLio.Tests;

/// <summary>
/// One data root for the whole test run, set before any service class reads ServicePaths, so
/// tests never touch the machine's own service files. Off Windows the pipe is a socket file under
/// the temp directory, so it moves there too, where a service running on the machine can't answer;
/// and the native WFP stand-in, which reads the root with getenv, gets it through libc, since
/// Environment.SetEnvironmentVariable doesn't reach native code on Unix.
/// </summary>
internal static class TestEnvironment
{
    internal static string DataRoot { get; } =
        Path.Combine(Path.GetTempPath(), "brirelio-tests-" + Guid.NewGuid().ToString("N"));

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("BRIRELIO_DATA_ROOT", DataRoot);
        if (OperatingSystem.IsWindows()) return;
        SetNativeEnvironmentVariable("BRIRELIO_DATA_ROOT", DataRoot, 1);
        Environment.SetEnvironmentVariable("TMPDIR", DataRoot);
    }
}
