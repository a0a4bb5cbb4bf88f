using System.ComponentModel;
using System.IO;
using System.Windows;
using BrireLio.Core;

namespace BrireLio.App;

public partial class MainWindow : Window
{
    private bool systemShutdownAllowed;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RunStartupAsync();
    }

    /// <summary>
    /// Reads the token from a link of the form brirelio://activate?token=XXXX.
    /// </summary>
    public static bool TryGetActivationToken(string uri, out string token)
    {
        token = string.Empty;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? link)
            || !string.Equals(link.Scheme, "brirelio", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(link.Host, "activate", StringComparison.OrdinalIgnoreCase))
            return false;
        foreach (string parameter in link.Query.TrimStart('?').Split('&'))
        {
            if (parameter.StartsWith("token=", StringComparison.Ordinal))
            {
                token = Uri.UnescapeDataString(parameter["token=".Length..]);
                return token.Length > 0;
            }
        }
        return false;
    }

    public void RestoreFromExternalActivation()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // A second launch has just forwarded its intent to the service, so the state is read again.
        _ = RunAsync(PipeCommandKind.GetState);
    }

    public void AllowSystemShutdown()
        => systemShutdownAllowed = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        // The app lives on in the background; only an ending session really closes the window.
        if (!systemShutdownAllowed)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Carries out what the launch asked for, with the precedence a second launch forwards with:
    /// an activation link, then Telegram pairing, then a startup command; otherwise only the state
    /// is read.
    /// </summary>
    private Task RunStartupAsync()
    {
        App app = (App)System.Windows.Application.Current;
        if (app.ActivationUri is not null && TryGetActivationToken(app.ActivationUri, out string activationToken))
            return RunAsync(PipeCommandKind.Activate, activationToken);
        if (app.StartTelegramPairing)
            return RunAsync(PipeCommandKind.Pair);
        return RunAsync(app.StartupCommand ?? PipeCommandKind.GetState);
    }

    private async Task RunAsync(PipeCommandKind command, string? activationToken = null)
    {
        try
        {
            using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(45));
            // Pairing first reads the state, and is started only while the subscription is not yet
            // activated.
            PipeCommandKind sent = command == PipeCommandKind.Pair ? PipeCommandKind.GetState : command;
            PipeResponse response = await SendAsync(new PipeRequest(PipeProtocol.Version, sent, activationToken), cancellation.Token);
            if (command == PipeCommandKind.Pair && !response.Snapshot.Subscription.IsActivated)
            {
                response = await SendAsync(new PipeRequest(PipeProtocol.Version, sent = PipeCommandKind.Pair), cancellation.Token);
                if (response.Pairing is not null)
                    _ = TelegramLauncher.OpenBot(response.Pairing.TelegramStartParameter);
            }
            ShowSnapshot(response.Snapshot);
            ResultText.Text = $"{sent}: {(response.Success ? "ok" : response.ErrorCode)}";
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or InvalidOperationException or OperationCanceledException)
        {
            ResultText.Text = $"{command}: {exception.Message}";
        }
    }

    private static Task<PipeResponse> SendAsync(PipeRequest request, CancellationToken cancellationToken)
        => new NamedPipeServiceClient().SendAsync(request, cancellationToken);

    private void ShowSnapshot(ClientSnapshot snapshot)
    {
        ActivationText.Text = snapshot.Subscription.IsActivated ? "Activated" : "Not activated";
        ConnectionText.Text = $"Connection: {snapshot.Safety.State}";
        ProtectionText.Text = $"Protection: {(!snapshot.Safety.ProtectionStateKnown ? "unknown" : snapshot.Safety.ProtectionEngaged ? "engaged" : "off")}";
        RouteModeText.Text = $"Route mode: {snapshot.Subscription.RouteMode}";
    }
}
