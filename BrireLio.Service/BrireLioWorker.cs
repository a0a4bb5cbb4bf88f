using System.Net.NetworkInformation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrireLio.Service;

/// <summary>
/// Starts protection and the pipe, then runs the coordinator's steps every five seconds; the
/// reports to the control server go once a minute. On stop the coordinator decides what
/// protection outlives the service.
/// </summary>
public sealed class BrireLioWorker(
    ClientCoordinator coordinator,
    ServicePipeServer pipeServer,
    ServiceFailureReporter failureReporter,
    ILogger<BrireLioWorker> logger) : BackgroundService
{
    /// <summary>
    /// Boot protection runs once before the loop. If it fails, the failure is reported and startup
    /// continues, so the pipe still serves and the access-boundary step gets to re-enforce
    /// protection on every tick.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { coordinator.EnsureBootProtection(); }
        catch (Exception exception) { failureReporter.Report("boot_protection", exception, coordinator); }
        // The pipe task is started without being awaited, so it runs alongside the timer loop. It
        // is awaited only after the loop has ended.
        var pipeTask = pipeServer.RunAsync(stoppingToken);
        // The handler is kept in a local so that the same delegate can be removed in the finally
        // block. Every address change starts a new observation epoch.
        NetworkAddressChangedEventHandler changed = (_, _) => coordinator.InvalidateRouteObservations();
        NetworkChange.NetworkAddressChanged += changed;
        logger.LogInformation("BRIRELIO service started.");
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(5));
            // The first pass runs at once, before the first timer wait. After that, passes are
            // about five seconds apart and each step waits for the one before it.
            for (long tick = 0; ; tick++)
            {
                // The steps run in this order on every tick. A failing step is reported under its
                // name and does not stop the steps after it.
                await Step("access_boundary", coordinator.EnforceAccessBoundaryAsync, stoppingToken).ConfigureAwait(false);
                await Step("due_connect", coordinator.RunDueConnectAsync, stoppingToken).ConfigureAwait(false);
                await Step("candidate_promotion", coordinator.PromoteStableCandidateAsync, stoppingToken).ConfigureAwait(false);
                await Step("boot_cleanup", coordinator.RetryDirectBootCleanupWhenDueAsync, stoppingToken).ConfigureAwait(false);
                await Step("profile_refresh", coordinator.RefreshProfileWhenDueAsync, stoppingToken).ConfigureAwait(false);
                // The tick starts at 0, so the reports go out on the first pass and then on every
                // twelfth pass. At five seconds per tick that is once a minute.
                if (tick % 12 == 0)
                {
                    await Step("presence", coordinator.ReportPresenceAsync, stoppingToken).ConfigureAwait(false);
                    await Step("preferred_route", coordinator.ReportPreferredRouteAsync, stoppingToken).ConfigureAwait(false);
                    await Step("diagnostics", token => coordinator.FlushDiagnosticsAsync(false, token), stoppingToken).ConfigureAwait(false);
                }
                // A false result means the timer was disposed. Cancellation through the stopping
                // token throws instead and is caught below.
                if (!await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false)) break;
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            NetworkChange.NetworkAddressChanged -= changed;
        }
        // SuppressThrowing keeps a faulted or cancelled pipe task from escaping ExecuteAsync
        // during shutdown.
        await pipeTask.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }

    /// <summary>
    /// Only cancellation by the stopping token is rethrown to end the loop. Any other exception is
    /// reported and swallowed, including cancellation from a step's own token.
    /// </summary>
    private async Task Step(string name, Func<CancellationToken, Task> step, CancellationToken stoppingToken)
    {
        try { await step(stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
        catch (Exception exception) { failureReporter.Report(name, exception, coordinator); }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // base.StopAsync cancels the loop and waits for ExecuteAsync or the stop token before the
        // coordinator decides what protection to leave behind.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        coordinator.PrepareForServiceStop();
    }
}
