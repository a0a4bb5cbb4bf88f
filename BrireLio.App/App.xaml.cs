/*
 * Turns command-line arguments into startup intents, then uses AppInstanceCoordinator to decide
 * whether this process is the primary one. The primary creates and shows the main window and
 * registers a restore callback that later launches can trigger. A secondary process sends its
 * intent to the service over the named-pipe client, wakes the primary and shuts down. Because
 * shutdown is explicit, both paths end only through Shutdown.
 */
using System.IO;
using System.Windows;
using BrireLio.Core;

namespace BrireLio.App;

public partial class App : System.Windows.Application
{
    private AppInstanceCoordinator? instanceCoordinator;
    private RegisteredWaitHandle? restoreRegistration;

    public string? ActivationUri { get; private set; }
    public PipeCommandKind? StartupCommand { get; private set; }
    public bool StartTelegramPairing { get; private set; }
    public bool CloseInstallerAfterLaunch { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UiLanguage.Initialize();
        // Closing the last window no longer ends the process, so a secondary process without a
        // window stays alive until ForwardToPrimaryAndExitAsync calls Shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ActivationUri = e.Args.FirstOrDefault(argument =>
            argument.StartsWith("brirelio://activate", StringComparison.OrdinalIgnoreCase));
        StartTelegramPairing = e.Args.Any(argument =>
            string.Equals(argument, "--activate-with-telegram", StringComparison.OrdinalIgnoreCase));
        CloseInstallerAfterLaunch = e.Args.Any(argument =>
            string.Equals(argument, "--post-install", StringComparison.OrdinalIgnoreCase));
        // Only the first argument is matched, so "--post-install --connect" yields null while
        // "--connect --post-install" yields Connect.
        StartupCommand = e.Args.Select(argument => argument.ToLowerInvariant()).FirstOrDefault() switch
        {
            "--connect" => PipeCommandKind.Connect,
            "--disconnect-protected" => PipeCommandKind.Disconnect,
            "--refresh-profile" => PipeCommandKind.Refresh,
            _ => null
        };
        instanceCoordinator = new AppInstanceCoordinator();
        if (!instanceCoordinator.IsPrimary)
        {
            // The task is not awaited, so OnStartup returns with no window and the forward runs to
            // completion before Shutdown.
            _ = ForwardToPrimaryAndExitAsync();
            return;
        }
        MainWindow = new MainWindow();
        // The restore callback runs on a thread-pool thread, so the window is touched only through
        // Dispatcher.BeginInvoke.
        restoreRegistration = instanceCoordinator.RegisterRestore(() => Dispatcher.BeginInvoke(() =>
            (MainWindow as MainWindow)?.RestoreFromExternalActivation()));
        MainWindow.Show();
        if (CloseInstallerAfterLaunch)
            PostInstallBootstrapperCloser.Begin();
    }

    private async Task ForwardToPrimaryAndExitAsync()
    {
        try
        {
            PipeRequest? request = null;
            // An activation link beats Telegram pairing and startup commands. A link whose token
            // cannot be extracted falls through to the later branches.
            if (ActivationUri is not null && BrireLio.App.MainWindow.TryGetActivationToken(ActivationUri, out string activationToken))
                request = new PipeRequest(
                    PipeProtocol.Version,
                    PipeCommandKind.Activate,
                    activationToken);
            else if (StartTelegramPairing)
            {
                using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(45));
                PipeResponse snapshotResponse = await new NamedPipeServiceClient().SendAsync(
                    new PipeRequest(PipeProtocol.Version, PipeCommandKind.GetState),
                    cancellation.Token);
                // Pairing is asked for only when the snapshot shows no activation, and this branch
                // leaves request null, so nothing more is sent afterwards.
                if (!snapshotResponse.Snapshot.Subscription.IsActivated)
                {
                    PipeResponse pairingResponse = await new NamedPipeServiceClient().SendAsync(
                        new PipeRequest(PipeProtocol.Version, PipeCommandKind.Pair),
                        cancellation.Token);
                    PairingView? pairing = pairingResponse.Pairing;
                    if (pairing is not null)
                        _ = TelegramLauncher.OpenBot(pairing.TelegramStartParameter);
                }
            }
            else if (StartupCommand is { } command)
                request = new PipeRequest(PipeProtocol.Version, command);
            if (request is not null)
            {
                using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(45));
                await new NamedPipeServiceClient().SendAsync(request, cancellation.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or InvalidOperationException or OperationCanceledException)
        {
            // The primary process is the single source of errors; activation must not create another session.
        }
        finally
        {
            // Runs on success and on a caught failure, so the primary window still restores and
            // this process exits.
            instanceCoordinator?.SignalPrimary();
            Shutdown();
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        if (MainWindow is MainWindow mainWindow)
            mainWindow.AllowSystemShutdown();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is removed before the coordinator disposes the event handle that it watches.
        restoreRegistration?.Unregister(null);
        instanceCoordinator?.Dispose();
        base.OnExit(e);
    }
}
