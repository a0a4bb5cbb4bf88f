using BrireLio.Core;
using Microsoft.Extensions.Logging;
namespace BrireLio.Service;

/// <summary>
/// The coordinator's loading and the steps BrireLioWorker runs on its timer.
/// </summary>
public sealed partial class ClientCoordinator
{
    /// <summary>
    /// A candidate that has carried traffic this long in a connected session becomes current.
    /// </summary>
    private static readonly TimeSpan CandidateStableDwell = TimeSpan.FromMinutes(5);
    private int routeProbeInFlight;

    /// <summary>
    /// A missing file is a fresh install. A file that cannot be read or decrypted is not trusted:
    /// the service starts with the kill switch on and protection engaged rather than open.
    /// </summary>
    private ServicePersistentState LoadFailClosed(ProtectedStateStore store)
    {
        try
        {
            return store.Load() ?? ServicePersistentState.Initial;
        }
        catch (Exception exception)
        {
            logger.LogError(
                "BRIRELIO saved state is unreadable; starting fail-closed. Type={Type}",
                exception.GetType().Name);
            return ServicePersistentState.Initial with
            {
                Snapshot = ClientSnapshot.Initial with
                {
                    Subscription = ClientSnapshot.Initial.Subscription with { KillSwitchEnabled = true },
                    Safety = ClientSnapshot.Initial.Safety with
                    {
                        ProtectionEngaged = true,
                        MessageCode = "state_unreadable"
                    },
                    DiagnosticCode = "state_unreadable"
                }
            };
        }
    }

    /// <summary>
    /// Fresh while the subscription is activated and every validity it carries (service, signed
    /// policy, entitlement, profile) still lies ahead of now.
    /// </summary>
    private static bool ClientSnapshotIsFresh(ClientSnapshot snapshot, DateTimeOffset now)
    {
        var subscription = snapshot.Subscription;
        return subscription.IsActivated
            && subscription.ServiceValidUntil > now
            && new[]
            {
                subscription.SignedPolicyExpiresAt,
                subscription.EntitlementValidUntil,
                subscription.ProfileValidUntil
            }.All(until => until is null || until > now);
    }

    /// <summary>
    /// Once the last full flow is older than the freshness age, the connected route is probed
    /// again. A pass renews the full flow; failures reaching the threshold start recovery.
    /// </summary>
    private async Task ProbeConnectedRouteAsync()
    {
        if (Interlocked.CompareExchange(ref routeProbeInFlight, 1, 0) != 0) return;
        try
        {
            if (!continuity.FullFlowCheckDue(DateTimeOffset.UtcNow)) return;
            string profileJson, route;
            long generation;
            ClientSelectionPolicy policy;
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (state.Snapshot.Safety.ConnectedRoute is not { } connectedRoute
                    || !OfflineTimeReady()) return;
                var profile = ConnectionProfiles(EffectiveTime(), false)
                    .FirstOrDefault(slot => SignedProfileContainsRoute(slot.PayloadJson, connectedRoute));
                if (profile is null) return;
                profileJson = profile.PayloadJson;
                route = connectedRoute;
                generation = continuity.Snapshot.Generation;
                policy = state.AuthorityProfileJson is { } authority
                    ? ClientSelectionPolicy.Parse(authority)
                    : ClientSelectionPolicy.Default;
            }
            finally { gate.Release(); }
            bool healthy;
            using (var attempt = new CancellationTokenSource(policy.AttemptTimeoutMs))
            {
                try { healthy = await tunnel.ProbeRouteAsync(profileJson, route, attempt.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { healthy = false; }
            }
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var now = DateTimeOffset.UtcNow;
                if (healthy)
                {
                    if (!continuity.FullFlowAccepted(generation, now)) return;
                    state = state with { LastFullFlowAt = now };
                    SaveState();
                }
                else if (continuity.FullFlowRejected(generation))
                {
                    RegisterAttemptFailureLocked(generation, "full_flow_check_failed");
                }
            }
            finally { gate.Release(); }
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                "BRIRELIO connected route probe failed. Type={Type}",
                exception.GetType().Name);
        }
        finally { Interlocked.Exchange(ref routeProbeInFlight, 0); }
    }

    /// <summary>
    /// Runs the planned connect once RetryNotBefore is due, unless a connect is already running.
    /// </summary>
    public async Task RunDueConnectAsync(CancellationToken cancellationToken)
    {
        long generation;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!state.DesiredConnected
                || state.RetryNotBefore is not { } due
                || due > DateTimeOffset.UtcNow
                || HasActiveOperation()
                || continuity.Snapshot is not { DesiredConnected: true } live)
                return;
            generation = live.Generation;
        }
        finally { gate.Release(); }
        _ = await ConnectAsync(generation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A candidate that has carried traffic for the dwell while the session stays connected is
    /// committed as the current profile.
    /// </summary>
    public async Task PromoteStableCandidateAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (state.CandidateStableSince is not { } since
                || !state.DesiredConnected
                || state.Snapshot.Safety.State != ConnectionState.Connected
                || !OfflineTimeReady()
                || EffectiveTime() - since < CandidateStableDwell)
                return;
            CommitCandidate();
        }
        finally { gate.Release(); }
    }
}
