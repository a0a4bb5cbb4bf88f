/*
 * Sends real pipe requests to the service's coordinator and pipe server, shared through one
 * ServiceHost fixture, and checks answers, refusal codes and what survives a restart. ServiceHost
 * points the client settings at a local ControlServer, registers the singletons, ensures boot
 * protection and only then starts the pipe loop. Dispose cancels that loop before tearing down the
 * control server and the container. Each test request goes over a new NamedPipeServiceClient, and
 * persistence is checked by building a fresh ClientCoordinator over the same singleton store.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using BrireLio.Core;
using BrireLio.Service;
using BrireLio.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace BrireLio.Tests;

/// <summary>
/// The service's coordinator and pipe server joined as BrireLioWorker joins them, answering on the
/// real pipe name, with the control-server stand-in on a free loopback port.
/// </summary>
public sealed class ServiceHost : IDisposable
{
    /// <summary>
    /// Cancelled in Dispose to end the pipe loop started in the constructor.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly Task pipe;
    public ServiceProvider Services { get; }
    public string ControlPrefix { get; }
    public ControlServer Control { get; set; }

    public ServiceHost()
    {
        // Binding to port 0 lets the system pick a free loopback port; the listener is stopped
        // right away so ControlServer can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ControlPrefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        Control = new ControlServer(ControlPrefix);
        Control.Start();
        // The shipped configuration is copied into the data root with ControlOrigin replaced, and
        // BRIRELIO_SETTINGS points the service at the copy, so control-plane calls reach the local
        // server.
        var settings = Path.Combine(TestEnvironment.DataRoot, "brirelio.settings.json");
        var shipped = ClientConfiguration.Load(ServicePaths.Configuration);
        File.WriteAllText(settings, JsonSerializer.Serialize(shipped with { ControlOrigin = new Uri(ControlPrefix) }));
        Environment.SetEnvironmentVariable("BRIRELIO_SETTINGS", settings);
        // As singletons, the coordinator, the pipe server and every NewCoordinator instance share
        // one ProtectedStateStore and one DeviceIdentity.
        Services = new ServiceCollection().AddLogging().AddSingleton<DeviceIdentity>().AddSingleton<ProtectedStateStore>()
            .AddSingleton<ClientCoordinator>().AddSingleton<ServicePipeServer>().AddSingleton<TunnelSupervisor>()
            .BuildServiceProvider();
        // Runs before the pipe server starts, so no request is answered ahead of it.
        Services.GetRequiredService<ClientCoordinator>().EnsureBootProtection();
        pipe = Services.GetRequiredService<ServicePipeServer>().RunAsync(stop.Token);
    }

    /// <summary>
    /// Creates a coordinator apart from the registered singleton, with dependencies from the
    /// container, so it only knows what the shared store holds; tests use it as a restarted
    /// service.
    /// </summary>
    public ClientCoordinator NewCoordinator() => ActivatorUtilities.CreateInstance<ClientCoordinator>(Services);

    public void Dispose()
    {
        stop.Cancel();
        // Waits at most five seconds for the pipe loop before disposing what it depends on.
        pipe.Wait(TimeSpan.FromSeconds(5));
        Control.Dispose();
        Services.Dispose();
    }
}

/// <summary>
/// Joining the service collection with TunnelProtectionTests keeps the two classes from running in
/// parallel, since both use the same data root and machine-wide block.
/// </summary>
[Collection("service")]
public class ServicePipeTests(ServiceHost host) : IClassFixture<ServiceHost>
{
    private const string Promo = "MIR-2345-6789-ABCD-EFGH";

    private static async Task<PipeResponse> Send(PipeRequest request)
    {
        // Each request gets its own 60-second limit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return await new NamedPipeServiceClient().SendAsync(request, timeout.Token);
    }

    private static Task<PipeResponse> Send(PipeCommandKind command) => Send(new PipeRequest(PipeProtocol.Version, command));

    /// <summary>
    /// Comparing a tuple reports both the success flag and the error code when either one differs.
    /// </summary>
    private static void Refused(PipeResponse response, string code) => Assert.Equal((false, code), (response.Success, response.ErrorCode));

    [Fact]
    public async Task GetStateAnswersTheSnapshot()
    {
        var response = await Send(PipeCommandKind.GetState);
        Assert.True(response.Success);
        // A fresh data root starts unactivated and disconnected.
        Assert.False(response.Snapshot.Subscription.IsActivated);
        Assert.Equal(ConnectionState.Disconnected, response.Snapshot.Safety.State);
    }

    [Fact]
    public async Task SettingsShowInTheSnapshotAndOutliveTheService()
    {
        // Each SetKillSwitch answer carries the updated snapshot, so the new value is visible in
        // the same response.
        Assert.True((await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetKillSwitch, KillSwitchEnabled: true))).Snapshot.Subscription.KillSwitchEnabled);
        Assert.False((await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetKillSwitch, KillSwitchEnabled: false))).Snapshot.Subscription.KillSwitchEnabled);
        // The kill switch is set back on so the restart check below sees both settings enabled.
        await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetKillSwitch, KillSwitchEnabled: true));
        Assert.True((await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetAutoStart, AutoStartEnabled: true))).Snapshot.Subscription.AutoStartEnabled);
        // A coordinator started again over the same store reads both settings back.
        var restarted = host.NewCoordinator().Snapshot.Subscription;
        Assert.True(restarted.KillSwitchEnabled && restarted.AutoStartEnabled);
        await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetKillSwitch, KillSwitchEnabled: false));
        // Turning the switch off is persisted as well, so the restart check holds in both
        // directions.
        Assert.False(host.NewCoordinator().Snapshot.Subscription.KillSwitchEnabled);
    }

    [Fact]
    public async Task RouteModeTakesAutoOrARouteOfAStoredProfile()
    {
        Assert.True((await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetRouteMode, RouteKey: "auto"))).Success);
        // nl-1 is refused because no stored signed profile lists it.
        Refused(await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetRouteMode, RouteKey: "nl-1")), "route_not_in_signed_profile");
    }

    [Theory]
    [InlineData(PipeCommandKind.Disconnect)]
    [InlineData(PipeCommandKind.AllowDirect)]
    public async Task DisconnectingSucceedsWithoutActivation(PipeCommandKind command) =>
        Assert.True((await Send(command)).Success);

    /// <summary>
    /// While the device is not activated, each of these requests is refused with
    /// activation_required.
    /// </summary>
    public static TheoryData<PipeRequest> NeedActivation => new()
    {
        new PipeRequest(PipeProtocol.Version, PipeCommandKind.Connect),
        new PipeRequest(PipeProtocol.Version, PipeCommandKind.Refresh),
        new PipeRequest(PipeProtocol.Version, PipeCommandKind.RedeemPromo, PromoCode: Promo),
    };

    [Theory]
    [MemberData(nameof(NeedActivation))]
    public async Task ConnectRefreshAndPromoNeedActivation(PipeRequest request) =>
        Refused(await Send(request), "activation_required");

    [Fact]
    public async Task MalformedRequestIsRefusedWithTheSnapshot()
    {
        // SetKillSwitch without KillSwitchEnabled is malformed, yet the refusal still carries the
        // current snapshot.
        var response = await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetKillSwitch));
        Refused(response, "kill_switch_value_required");
        Assert.NotNull(response.Snapshot);
    }

    [Fact]
    public async Task DiagnosticsPreviewHoldsTheEventsSoFar()
    {
        var response = await Send(PipeCommandKind.GetDiagnostics);
        Assert.True(response.Success && response.Diagnostics!.Active);
        // The preview report's events array must match the PendingEvents count in the status.
        var eventCount = response.DiagnosticReport!.Value.GetProperty("events").GetArrayLength();
        Assert.True(eventCount > 0);
        Assert.Equal(response.Diagnostics.PendingEvents, eventCount);
    }

    [Fact]
    public void DiagnosticsKeepTheUsersChoiceAcrossARestart()
    {
        var diagnostics = new ClientDiagnostics();
        // Enable(false) turns diagnostics on with Automatic off.
        diagnostics.Enable(false);
        Assert.Equal((true, false), (diagnostics.Status.Active, diagnostics.Status.Automatic));
        diagnostics.Disable();
        // After Disable, Record adds nothing, and a new instance reads the opt-out back.
        diagnostics.Record("after_opt_out");
        Assert.Equal((false, 0), (diagnostics.Status.Active, diagnostics.Status.PendingEvents));
        Assert.False(new ClientDiagnostics().Status.Active);
        // Diagnostics are turned back on so the shared data root is left active, which
        // DiagnosticsPreviewHoldsTheEventsSoFar expects.
        diagnostics.Enable(true);
    }

    [Fact]
    public async Task SubmittedReportWaitsForActivation()
    {
        var response = await Send(PipeCommandKind.SubmitDiagnosticReport);
        Assert.True(response.Success);
        // Without activation the report is accepted but held with delivery retry_pending.
        Assert.Equal("retry_pending", response.Diagnostics!.Delivery);
    }

    [Fact]
    public async Task ActivationRefusalsCarryTheirCodes()
    {
        // A 40-character code is refused with activation_session_invalid, and a 10-character code
        // with activation_code_invalid.
        Refused(await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.Activate, new string('a', 40))), "activation_session_invalid");
        Refused(await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.Activate, new string('a', 10))), "activation_code_invalid");
        // Once the control server is disposed, the same 40-character request is refused as
        // unreachable.
        host.Control.Dispose();
        try
        {
            Refused(await Send(new PipeRequest(PipeProtocol.Version, PipeCommandKind.Activate, new string('a', 40))), "control_plane_unreachable");
        }
        finally
        {
            // A new server on the same prefix brings the control plane back for later tests, even
            // when the assertion fails.
            host.Control = new ControlServer(host.ControlPrefix);
            host.Control.Start();
        }
    }

    [Fact]
    public async Task PairingIsStartedOnceAndPolled()
    {
        // Polling before any Pair request is refused.
        Refused(await Send(PipeCommandKind.PollPairing), "pairing_not_started");
        var first = await Send(PipeCommandKind.Pair);
        Assert.True(first.Success);
        var pairing = first.Pairing!;
        Assert.Equal("pending", pairing.Status);
        Assert.False(string.IsNullOrEmpty(pairing.DisplayCode) || string.IsNullOrEmpty(pairing.VisualFingerprint)
            || string.IsNullOrEmpty(pairing.TelegramStartParameter));
        Assert.True(pairing.ExpiresAt > DateTimeOffset.UtcNow);
        // While confirmation is open, a second Pair shows the same session.
        Assert.Equal(pairing, (await Send(PipeCommandKind.Pair)).Pairing);
        // Polling returns the same session, still pending.
        var polled = await Send(PipeCommandKind.PollPairing);
        Assert.Equal(("pending", pairing.DisplayCode), (polled.Pairing!.Status, polled.Pairing.DisplayCode));
    }

    [Fact]
    public void UnreadableStateStartsFailClosed()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ServicePaths.StateFile)!);
        // Writes 96 random bytes as the state file so it cannot be read back as stored state.
        File.WriteAllBytes(ServicePaths.StateFile, RandomNumberGenerator.GetBytes(96));
        var snapshot = host.NewCoordinator().Snapshot;
        // An unreadable store is expected to start fail-closed, with the kill switch on and
        // protection engaged.
        Assert.True(snapshot.Subscription.KillSwitchEnabled && snapshot.Safety.ProtectionEngaged);
        // Deleting the file lets a new coordinator start from ClientSnapshot.Initial again.
        File.Delete(ServicePaths.StateFile);
        Assert.Equal(ClientSnapshot.Initial, host.NewCoordinator().Snapshot);
    }
}
