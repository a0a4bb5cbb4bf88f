using System.Diagnostics;

namespace BrireLio.App;

/// <summary>
/// The installer's bootstrapper launches the app with --post-install and is asked to close once the
/// app is up.
/// </summary>
internal static class PostInstallBootstrapperCloser
{
    private const string BootstrapperProcessName = "BrireLioSetup";

    internal static void Begin()
        => _ = CloseAsync();

    private static async Task CloseAsync()
    {
        // A short delay lets the bootstrapper finish its own work after launching the app.
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        foreach (Process process in Process.GetProcessesByName(BootstrapperProcessName))
        {
            using (process)
            {
                try
                {
                    // A polite request, as if the user closed it; a bootstrapper that has exited is skipped.
                    process.CloseMainWindow();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
