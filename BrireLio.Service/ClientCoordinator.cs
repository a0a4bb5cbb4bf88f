/*
 * Runs the tunnel client's service side. It takes pipe commands such as activate, pair, connect,
 * disconnect, kill switch, auto-start, route mode, refresh, promo and diagnostics, drives the
 * tunnel supervisor and the continuity planner, and keeps one persistent state record that
 * SaveState writes after each significant change. Shared state is guarded by the single-holder
 * `gate` semaphore, while the cancellation handles for running connects and route probes sit under
 * `operationSync`. Long work follows the same pattern throughout: capture values under the gate,
 * do network or probe work outside it, then take the gate again and re-check generation,
 * installation and sequence before committing. Profiles move between candidate, current and
 * previous slots, plus the server's authority profile, and every connect, boundary check and
 * refresh reads those slots.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using BrireLio.Core;
using Microsoft.Extensions.Logging;
namespace BrireLio.Service;

public sealed partial class ClientCoordinator
{
    /// <summary>
    /// Collaborators fixed at construction: stateStore persists each record SaveState hands it,
    /// identity is passed to each ControlApiClient built here, and tunnel carries out disconnect,
    /// protection, probe and connect requests.
    /// </summary>
    private ProtectedStateStore stateStore;
    private DeviceIdentity identity;
    private TunnelSupervisor tunnel;
    private ILogger<ClientCoordinator> logger;
    /// <summary>
    /// Serializes every read-modify-write of `state` across pipe commands, timers and the
    /// tunnel-exit callback. SemaphoreSlim is not reentrant, so a method that already holds it
    /// calls its helpers directly. PollPairingAsync calling ActivateAsync and
    /// StartExplicitConnectAsync calling RefreshAsync both work this way. A second WaitAsync from
    /// the same flow would wait forever.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Separate lock for the three cancellation fields below. A probe or connect can then be
    /// cancelled, for example by InvalidateRouteObservations, without waiting for whoever holds
    /// `gate`.
    /// </summary>
    private readonly object operationSync = new();
    /// <summary>
    /// Continuity planner used throughout. RequestConnect returns a plan with a Generation and an
    /// ExecuteAt time, AttemptFailed returns either a retry plan or null, IsCurrent tells whether a
    /// generation is still the live one, and Snapshot exposes Phase, Generation and RetryAttempt.
    /// </summary>
    private readonly ConnectionContinuity continuity =
        new(null, null, 2);
    /// <summary>
    /// Tracks primary-versus-reserve route recovery. Its Snapshot is copied into state by every
    /// SaveState and restored from state once per process in EnsureBootProtection.
    /// </summary>
    private readonly PreferredRouteRecovery preferredRecovery =
        new(3);
    /// <summary>
    /// The whole persistent record. It is replaced through `with` expressions rather than edited
    /// field by field, and only reaches disk through SaveState.
    /// </summary>
    private ServicePersistentState state;
    /// <summary>
    /// Cached per installation key: Selector builds a new one when the key differs, and
    /// RefreshInstallationAsync clears both fields so the next Selector call rebuilds from the
    /// saved RouteHistory.
    /// </summary>
    private RouteSelector? routeSelector;
    private string? routeSelectorInstallation;
    /// <summary>
    /// Cancellation source of the running ConnectAsync together with its generation, where -1 means
    /// none. ClearActiveOperation resets them only when both still match the finishing call, so a
    /// late-finishing older attempt cannot clear a newer one.
    /// </summary>
    private CancellationTokenSource? activeOperation;
    private long activeOperationGeneration = -1;
    /// <summary>
    /// Guards the UnexpectedExit subscription so repeated EnsureBootProtection calls attach the
    /// handler once.
    /// </summary>
    private bool tunnelExitSubscribed;
    private long timeRefreshNotBefore;
    /// <summary>
    /// Both are Environment.TickCount64 deadlines, with 0 meaning nothing scheduled. They are read
    /// with Volatile before the gate is taken, so a due check costs nothing when no work is
    /// pending.
    /// </summary>
    private long profileRefreshNotBefore;
    private long directBootCleanupNotBefore;
    /// <summary>
    /// Collects lifecycle and error events. SaveState feeds it each saved snapshot and
    /// FlushDiagnosticsAsync sends its report.
    /// </summary>
    private readonly ClientDiagnostics diagnostics = new();
    /// <summary>
    /// Random id of the current network period, replaced by InvalidateRouteObservations. Route
    /// observations captured under an older epoch are dropped before submission.
    /// </summary>
    private string observationNetworkEpoch = RouteObservation.RandomId();
    /// <summary>
    /// Epoch and preferred-transport digest for which preferredRecovery.FailbackFailed was last
    /// called. A change in either triggers another call in ReportPreferredRouteCoreAsync.
    /// </summary>
    private string? previousObservationEpoch;
    private string? previousPreferredTransport;
    /// <summary>
    /// 0/1 flag switched with Interlocked so at most one ReportPreferredRouteAsync body runs at a
    /// time; overlapping calls return at once.
    /// </summary>
    private int observationInFlight;
    /// <summary>
    /// Cancellation source of the in-progress observation probe, set and cleared under
    /// operationSync. Connect starts, attempt failures and network invalidation cancel it.
    /// </summary>
    private CancellationTokenSource? observationProbe;

    public ClientCoordinator(
        ProtectedStateStore stateStore,
        DeviceIdentity identity,
        TunnelSupervisor tunnel,
        ILogger<ClientCoordinator> logger)
    {
        this.stateStore = stateStore;
        this.identity = identity;
        this.tunnel = tunnel;
        this.logger = logger;
        // Only loads the persisted record. Event subscription, boot checks and protection
        // decisions wait until EnsureBootProtection runs.
        state = LoadFailClosed(stateStore);
    }

    public ClientSnapshot Snapshot => state.Snapshot;
    /// <summary>
    /// Dispatches one pipe command. Connect bypasses the outer gate because
    /// StartExplicitConnectAsync must release the gate itself before the long probe phase in
    /// ConnectAsync. Required arguments that are missing raise InvalidOperationException carrying a
    /// short code.
    /// </summary>
    public async Task<PipeResponse> ExecuteAsync(PipeRequest request, CancellationToken cancellationToken)
    {
        if (request.Command == PipeCommandKind.Connect)
            return await StartExplicitConnectAsync(cancellationToken).ConfigureAwait(false);
        // Every other command holds the gate for its whole run, including the network calls made
        // by activation, pairing, refresh and promo redemption. Timers and other commands wait
        // until it finishes.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            switch (request.Command)
            {
                case PipeCommandKind.Activate:
                    var token = request.ActivationToken ?? throw new InvalidOperationException("activation_token_required");
                    return await ActivateAsync(token, cancellationToken).ConfigureAwait(false);
                case PipeCommandKind.Pair: return await BeginPairingAsync(cancellationToken).ConfigureAwait(false);
                case PipeCommandKind.PollPairing: return await PollPairingAsync(cancellationToken).ConfigureAwait(false);
                // With the kill switch off this behaves exactly like AllowDirect; with it on,
                // traffic stays blocked after the disconnect.
                case PipeCommandKind.Disconnect: return DisconnectProtected();
                case PipeCommandKind.AllowDirect: return AllowDirect();
                case PipeCommandKind.SetKillSwitch:
                    if (request.KillSwitchEnabled is not { } kill) throw new InvalidOperationException("kill_switch_setting_required");
                    return SetKillSwitch(kill);
                case PipeCommandKind.SetAutoStart:
                    if (request.AutoStartEnabled is not { } autoStart) throw new InvalidOperationException("auto_start_setting_required");
                    return SetAutoStart(autoStart);
                case PipeCommandKind.SetRouteMode:
                    if (request.RouteKey is not { } route) throw new InvalidOperationException("route_mode_required");
                    return SetRouteMode(route);
                case PipeCommandKind.Refresh: return await RefreshAsync(cancellationToken).ConfigureAwait(false);
                case PipeCommandKind.RedeemPromo:
                    if (request.PromoCode is not { } promo) throw new InvalidOperationException("promo_code_required");
                    return await RedeemPromoAsync(promo, cancellationToken).ConfigureAwait(false);
                case PipeCommandKind.GetState: return Success();
                // Returns the current state plus a preview of the pending diagnostics report
                // without sending it.
                case PipeCommandKind.GetDiagnostics: return Success() with { DiagnosticReport = diagnostics.Preview() };
                case PipeCommandKind.SubmitDiagnosticReport:
                    // Manual submission requires an installation key: the sender lambda in
                    // FlushDiagnosticsAsync throws activation_required when none is stored.
                    await FlushDiagnosticsAsync(manual: true, cancellationToken).ConfigureAwait(false);
                    return Success();
                default: throw new InvalidOperationException("unsupported_command");
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Startup reconciliation, run before normal operation. It detects a reboot, attaches the
    /// tunnel-exit handler, and decides among direct access, blocked protection and a pending
    /// restore. It saves the record once at the end, or early on the reboot-without-auto-start
    /// path. Example: activated, kill switch on, auto-start on, valid entitlement, after a reboot.
    /// DesiredConnected becomes true, the first two branches are skipped, protection is engaged,
    /// and the restore block sets Recovering with a planned connect.
    /// </summary>
    public void EnsureBootProtection()
    {
        // A reboot is judged from the saved boot id and reboot marker against freshly read ones,
        // before the new values overwrite the saved ones below.
        var currentBootId = BootIdentity.Read();
        var currentRebootMarker = BootIdentity.ReadRebootMarker();
        var rebooted = BootIdentity.HasRebooted(
            state.BootId,
            currentBootId,
            state.RebootMarker,
            currentRebootMarker);
        // The boot id is always replaced. The reboot marker keeps its saved value when the current
        // one reads as null.
        state = state with { 
            BootId = currentBootId,
            RebootMarker = currentRebootMarker ?? state.RebootMarker };
        // The handler is attached before any early return, so even the reboot-without-auto-start
        // path below leaves exit handling in place.
        if (!tunnelExitSubscribed)
        {
            tunnel.UnexpectedExit += OnUnexpectedTunnelExit;
            if (state.PreferredRecovery is { } savedPreferredRecovery)
                preferredRecovery.Restore(savedPreferredRecovery);
            tunnelExitSubscribed = true;
        }
        // After a reboot with auto-start off, the connection is not resumed. Continuity and tunnel
        // are released to direct access, a cleanup retry is scheduled for 2 s later, and the
        // safety state is reset to a known, disengaged Disconnected.
        if (rebooted
            && !state.Snapshot.Subscription.AutoStartEnabled)
        {
            continuity.Disconnect(allowDirect: true);
            tunnel.Disconnect(true);
            ScheduleDirectBootCleanupRetry();
            state = state with {
                DesiredConnected = false,
                LastFullFlowAt = null,
                RecoveryAttempt = 0,
                RetryNotBefore = null,
                Snapshot = state.Snapshot with {
                Safety = new ClientSafetyState(
                    ConnectionState.Disconnected,
                    false,
                    null,
                    false,
                    null,
                    true)
                }};
            SaveState();
            return;
        }
        // After a reboot with auto-start on, reconnection is requested only for an activated,
        // non-revoked installation whose service end lies in the future. The restore block further
        // down then builds the actual plan.
        if (rebooted
            && state.Snapshot.Subscription.AutoStartEnabled
            && state.Snapshot.Subscription.IsActivated
            && !state.Snapshot.Safety.RevokedLatched
            && state.Snapshot.Subscription.ServiceValidUntil is { } restoredUntil
            && restoredUntil > DateTimeOffset.UtcNow)
        {
            state = state with { DesiredConnected = true };
        }
        // An installation that is not activated gets the same full release as the reboot case,
        // without returning, so the save at the end covers it.
        if (!state.Snapshot.Subscription.IsActivated)
        {
            continuity.Disconnect(allowDirect: true);
            tunnel.Disconnect(true);
            ScheduleDirectBootCleanupRetry();
            state = state with {
                DesiredConnected = false,
                LastFullFlowAt = null,
                RecoveryAttempt = 0,
                RetryNotBefore = null,
                Snapshot = state.Snapshot with {
                Safety = new ClientSafetyState(
                    ConnectionState.Disconnected,
                    false,
                    null,
                    false,
                    null,
                    true)
                }};
        }
        else if (!state.Snapshot.Subscription.KillSwitchEnabled && !state.DesiredConnected)
        {
            // Kill switch off and no connection wanted: traffic is allowed again, a cleanup retry
            // is scheduled, and protection is recorded as known and off.
            tunnel.Disconnect(allow: true);
            ScheduleDirectBootCleanupRetry();
            state = state with {
                Snapshot = state.Snapshot with {
                    Safety = state.Snapshot.Safety with {
                        ProtectionEngaged = false,
                        ProtectionStateKnown = true
                    }
                }
            };
        }
        else if (state.Snapshot.Safety.ProtectionEngaged || state.DesiredConnected)
        {
            // Reached with the kill switch on, or when a connection is wanted. Protection is
            // re-engaged if it was engaged before the restart or a connection is desired, so
            // blocking persists across the service restart. With the kill switch on, protection
            // not engaged and nothing desired, no branch runs.
            tunnel.EngageProtection();
            state = state with {
                Snapshot = state.Snapshot with {
                    Safety = state.Snapshot.Safety with {
                        ProtectionEngaged = true,
                        ProtectionStateKnown = true
                    }
                }
            };
        }
        // Restores a wanted connection only while entitlement is still valid. RequestConnect is
        // called with reconnecting set to true, and the safety state shows Recovering with
        // protection on until the plan's ExecuteAt.
        if (state.DesiredConnected
            && state.Snapshot.Subscription.IsActivated
            && !state.Snapshot.Safety.RevokedLatched
            && state.Snapshot.Subscription.ServiceValidUntil is { } restoreUntil
            && restoreUntil > DateTimeOffset.UtcNow)
        {
            var restorePlan = continuity.RequestConnect(DateTimeOffset.UtcNow, true);
            state = state with {
                LastFullFlowAt = null,
                RecoveryAttempt = 0,
                RetryNotBefore = restorePlan.ExecuteAt,
                Snapshot = state.Snapshot with {
                    Safety = state.Snapshot.Safety with {
                        State = ConnectionState.Recovering,
                        ProtectionEngaged = true,
                        ConnectedRoute = null,
                        MessageCode = "service_restore_pending"
                    },
                    DiagnosticCode = "service_restore_pending"
                }
            };
        }
        // A single save here also persists the new boot id and marker when none of the branches
        // above changed anything else.
        SaveState();
    }
    /// <summary>
    /// Fire-and-forget bridge from the event to async code. The async method catches and logs its
    /// own exceptions, so nothing escapes into the event source.
    /// </summary>
    private void OnUnexpectedTunnelExit(
        object? sender,
        TunnelExitedEventArgs eventArgs) =>
        _ = HandleUnexpectedTunnelExitAsync();

    private async Task HandleUnexpectedTunnelExitAsync()
    {
        try
        {
            await gate.WaitAsync(CancellationToken.None)
                .ConfigureAwait(false);
            try
            {
                // Only an exit while the connection is wanted and marked Connected counts. Exits
                // during connecting, recovery or after a disconnect are ignored here.
                if (!state.DesiredConnected
                    || state.Snapshot.Safety.State != ConnectionState.Connected)
                    return;
                // The current continuity generation is reported as the failed attempt, so
                // continuity decides between a planned retry (Recovering) and exhaustion (Failed).
                RegisterAttemptFailureLocked(
                    continuity.Snapshot.Generation,
                    "xray_exited");
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged.
            logger.LogError(
                "BRIRELIO could not schedule tunnel-exit recovery. Type={Type}",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Called at service shutdown without taking the gate. It records the event, cancels any
    /// connect or probe, and either leaves the tunnel's blocking in place or releases to direct
    /// access.
    /// </summary>
    public void PrepareForServiceStop()
    {
        diagnostics.Record("process_stopping", "lifecycle");
        CancelActiveOperation();
        // Protection survives the stop only when the kill-switch setting can protect this
        // subscription and the state machine says the current safety state and desire call for it.
        var preserveProtection =
            ClientStateMachine.KillSwitchCanProtect(state.Snapshot.Subscription)
            && ClientStateMachine.ProtectOnServiceStop(
            state.Snapshot.Safety,
            state.DesiredConnected);
        if (preserveProtection)
        {
            tunnel.PrepareForServiceStop(true);
        }
        else
        {
            tunnel.Disconnect(true);
        }
    }
    /// <summary>
    /// Periodic policy check run under the gate. Revocation, missing activation, kill-switch state,
    /// expired entitlement or profiles, a missing manual route, absent protection evidence, a
    /// missing installation key and a mismatched runtime transport each end the connection in a
    /// fixed order. If every check passes, the connected route is attached to continuity and
    /// observation work starts.
    /// </summary>
    public async Task EnforceAccessBoundaryAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A latched revocation wipes entitlement, identity labels, route lists and the
            // candidate and previous profile slots, and resets the route mode to auto. The tunnel
            // stays blocked only if the kill switch is on.
            if (state.Snapshot.Safety.RevokedLatched)
            {
                CancelActiveOperation();
                continuity.Block();
                state = state with
                {
                    DesiredConnected = false,
                    LastFullFlowAt = null,
                    RecoveryAttempt = 0,
                    RetryNotBefore = null,
                    Snapshot = state.Snapshot with
                    {
                        Subscription = state.Snapshot.Subscription with
                        {
                            IsActivated = false,
                            StableUserInfo = null,
                            StableLabel = null,
                            ServiceExpiresAt = null,
                            ServiceValidUntil = null,
                            SignedPolicyExpiresAt = null,
                            RouteMode = "auto",
                            AvailableRoutes = [],
                            AvailableRouteChoices = []
                        },
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.AccessRevoked),
                        DiagnosticCode = null
                    },
                    PreviousProfileJson = null,
                    PreviousProfileSequence = 0,
                    PreviousProfileValidUntil = null,
                    CandidateProfileJson = null,
                    CandidateProfileSequence = 0,
                    CandidateProfileValidUntil = null,
                    CandidateStableSince = null
                };
                // The kill-switch setting is read after the update, but the update leaves it
                // unchanged, so it reflects the user's choice.
                var keepBlocked = state.Snapshot.Subscription.KillSwitchEnabled;
                tunnel.Disconnect(allow: !keepBlocked);
                SaveState();
                return;
            }
            // Not activated: only the tunnel is adjusted to match the kill switch, and nothing is
            // saved.
            if (!state.Snapshot.Subscription.IsActivated)
            {
                if (state.Snapshot.Subscription.KillSwitchEnabled)
                    tunnel.EngageProtection();
                else
                    tunnel.Disconnect(allow: true);
                return;
            }
            // Kill switch on with no connection wanted means traffic is blocked while idle.
            if (state.Snapshot.Subscription.KillSwitchEnabled
                && !state.DesiredConnected)
            {
                tunnel.EngageProtection();
                SaveState();
                return;
            }
            // Records protection as engaged and known whenever it was already engaged or a
            // connection is wanted, keeping the saved state in line with the tunnel call.
            if (state.Snapshot.Safety.ProtectionEngaged
                || state.DesiredConnected)
            {
                tunnel.EngageProtection();
                state = state with
                {
                    Snapshot = state.Snapshot with
                    {
                        Safety = state.Snapshot.Safety with
                        {
                            ProtectionEngaged = true,
                            ProtectionStateKnown = true
                        }
                    }
                };
                SaveState();
            }
            // Everything below concerns a wanted connection.
            if (!state.DesiredConnected) return;
            tunnel.EngageProtection();
            var now = EffectiveTime();
            // While continuity is Reconnecting or Cancelling, expired profile slots alone do not
            // end the connection, but an expired entitlement still does.
            var recovering = continuity.Snapshot.Phase is ContinuityPhase.Reconnecting
                or ContinuityPhase.Cancelling;
            var expired = state.Snapshot.Subscription.ServiceValidUntil is not { } until
                || until <= now;
            // Lifted comparison on nullable DateTimeOffset yields false when a slot's expiry is
            // null. So with no candidate staged, expired current and previous slots do not make
            // expiredProfiles true. The empty ConnectionProfiles result below can still end in the
            // same ProfileExpired block.
            var expiredProfiles = state.CandidateProfileValidUntil <= now &&
                state.CurrentProfileValidUntil <= now &&
                state.PreviousProfileValidUntil <= now;
            // Either cause stops everything with traffic blocked. The event passed to the state
            // machine tells the UI whether the entitlement or only the profiles ran out.
            if (expired || (!recovering && expiredProfiles))
            {
                CancelActiveOperation();
                continuity.Block();
                tunnel.Disconnect(allow: false);
                state = state with
                {
                    DesiredConnected = false,
                    LastFullFlowAt = null,
                    RecoveryAttempt = 0,
                    RetryNotBefore = null,
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(state.Snapshot.Safety, expired
                            ? ConnectionEvent.EntitlementExpired
                            : ConnectionEvent.ProfileExpired)
                    }
                };
                SaveState();
                return;
            }
            // Skips the remaining checks for now while ClientSnapshotIsFresh reports false.
            if (!ClientSnapshotIsFresh(state.Snapshot, now)) return;
            // In recovery mode the candidate slot comes last in the list; see ConnectionProfiles.
            var availableProfiles = ConnectionProfiles(now, recovering);
            if (availableProfiles.Count == 0)
            {
                CancelActiveOperation();
                continuity.Block();
                tunnel.Disconnect(allow: false);
                state = state with
                {
                    DesiredConnected = false,
                    LastFullFlowAt = null,
                    RecoveryAttempt = 0,
                    RetryNotBefore = null,
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.ProfileExpired)
                    }
                };
                SaveState();
                return;
            }
            // During recovery the route checks below are left to the reconnect flow.
            if (recovering) return;
            var safety = state.Snapshot.Safety;
            // Route validation applies only to an established connection that has a known
            // connected route.
            if (safety.State is not (ConnectionState.Connected
                or ConnectionState.Degraded))
                return;
            if (safety.ConnectedRoute is not { } route) return;
            // In manual mode the chosen route must still appear in at least one unexpired profile
            // slot. Otherwise the connection ends with ProfileExpired.
            if (state.Snapshot.Subscription.RouteMode != "auto")
            {
                var selectedAvailable = availableProfiles.Any(profile =>
                    SignedProfileContainsRoute(
                        profile.PayloadJson,
                        state.Snapshot.Subscription.RouteMode));
                if (!selectedAvailable)
                {
                    CancelActiveOperation();
                    continuity.Block();
                    tunnel.Disconnect(allow: false);
                    state = state with
                    {
                        DesiredConnected = false,
                        LastFullFlowAt = null,
                        RecoveryAttempt = 0,
                        RetryNotBefore = null,
                        Snapshot = state.Snapshot with
                        {
                            Safety = ClientStateMachine.Transition(
                                state.Snapshot.Safety,
                                ConnectionEvent.ProfileExpired)
                        }
                    };
                    SaveState();
                    return;
                }
            }

            // Without persistent protection evidence from the tunnel, the connection is not
            // trusted to continue, and the UI gets route_revalidation_required.
            if (!tunnel.SafetyShape.HasPersistentProtectionEvidence)
            {
                CancelActiveOperation();
                continuity.Block();
                tunnel.Disconnect(allow: false);
                state = state with
                {
                    DesiredConnected = false,
                    LastFullFlowAt = null,
                    RecoveryAttempt = 0,
                    RetryNotBefore = null,
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.RecoveryExhausted),
                        DiagnosticCode = "route_revalidation_required"
                    }
                };
                SaveState();
                return;
            }
            if (state.InstallationKey is not { } installation)
            {
                CancelActiveOperation();
                continuity.Block();
                tunnel.Disconnect(allow: false);
                state = state with
                {
                    DesiredConnected = false,
                    LastFullFlowAt = null,
                    RecoveryAttempt = 0,
                    RetryNotBefore = null,
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.ProfileExpired)
                    }
                };
                SaveState();
                return;
            }
            // Rebuilds the probe configuration for the connected route from the first available
            // profile, using the same third argument as ReportPreferredRouteCoreAsync. It compares
            // the configuration's SHA-256, Base64Url-encoded here, with the digest the tunnel
            // reports for its running transport. Any difference ends the connection.
            var orderedProfiles = availableProfiles.ToArray();
            var expectedProbe = XrayConfigurationBuilder.BuildProbe(
                orderedProfiles[0].PayloadJson,
                route,
                12345);
            if (System.Buffers.Text.Base64Url.EncodeToString(
                SHA256.HashData(
                    Encoding.UTF8.GetBytes(expectedProbe)))
                != tunnel.SafetyShape.RuntimeTransportDigest)
            {
                CancelActiveOperation();
                continuity.Block();
                tunnel.Disconnect(allow: false);
                state = state with
                {
                    DesiredConnected = false,
                    LastFullFlowAt = null,
                    RecoveryAttempt = 0,
                    RetryNotBefore = null,
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.RecoveryExhausted),
                        DiagnosticCode = "route_revalidation_required"
                    }
                };
                SaveState();
                return;
            }
            // All checks passed: continuity is attached to the route, the flow time is refreshed
            // and retry scheduling is cleared. The two tasks below start without being awaited.
            // ReportPreferredRouteAsync waits for the gate on its own, so it continues after this
            // method releases it.
            continuity.Attach(route);
            state = state with
            {
                LastFullFlowAt = DateTimeOffset.UtcNow,
                RecoveryAttempt = 0,
                RetryNotBefore = null
            };
            SaveState();
            _ = ProbeConnectedRouteAsync();
            _ = ReportPreferredRouteAsync(CancellationToken.None);
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Sets the cleanup deadline 2,000 ms after now on the tick clock.
    /// </summary>
    private void ScheduleDirectBootCleanupRetry()
    {
        Volatile.Write(ref directBootCleanupNotBefore, Environment.TickCount64 + 2_000);
    }

    /// <summary>
    /// Retries the direct-access release once the deadline passes. It skips the tunnel call if a
    /// connection or protection has since been requested, and clears the deadline in both cases, so
    /// the retry happens at most once per schedule.
    /// </summary>
    public async Task RetryDirectBootCleanupWhenDueAsync(
        CancellationToken cancellationToken)
    {
        var due = Volatile.Read(ref directBootCleanupNotBefore);
        if (due == 0 || Environment.TickCount64 < due) return;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!state.DesiredConnected
                && !state.Snapshot.Safety.ProtectionEngaged)
            {
                tunnel.Disconnect(allow: true);
            }
            Volatile.Write(ref directBootCleanupNotBefore, 0);
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Fetches the server's profile for a live connection in three steps. It captures installation,
    /// authority profile and sequence under the gate, calls the server outside it, then re-takes
    /// the gate and drops the result if any of them changed. A failing or cancelled fetch
    /// propagates and leaves the deadline set, so the next due call tries again.
    /// </summary>
    public async Task RefreshProfileWhenDueAsync(CancellationToken cancellationToken)
    {
        var due = Volatile.Read(ref profileRefreshNotBefore);
        if (due == 0) return;
        if (Environment.TickCount64 < due) return;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? installation;
        string authorityProfile;
        long currentSequence;
        try
        {
            // Leaving the connected state cancels scheduled refreshes; RefreshInstallationAsync
            // schedules the next one.
            if (!state.DesiredConnected
                || state.Snapshot.Safety.State != ConnectionState.Connected
                || state.InstallationKey is not { } connectedInstallation
                || state.AuthorityProfileJson is not { } connectedAuthorityProfile)
            {
                Volatile.Write(ref profileRefreshNotBefore, 0);
                return;
            }
            installation = connectedInstallation;
            authorityProfile = connectedAuthorityProfile;
            currentSequence = state.HighestSequence;
        }
        finally
        {
            gate.Release();
        }
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity);
        var result = await api.GetProfileAsync(
            installation,
            cancellationToken).ConfigureAwait(false);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // State changed during the fetch: the result is discarded without clearing the
            // deadline, so a later call fetches again.
            if (!state.DesiredConnected
                || state.Snapshot.Safety.State != ConnectionState.Connected
                || state.InstallationKey != installation
                || state.AuthorityProfileJson != authorityProfile
                || state.HighestSequence != currentSequence)
            {
                return;
            }
            // Identical payload: nothing to stage, and refreshing stops until rescheduled.
            if (result.PayloadJson == authorityProfile)
            {
                Volatile.Write(ref profileRefreshNotBefore, 0);
                return;
            }
            // If effective time has fallen below the highest time recorded before, this throws
            // clock_rollback without saving anything.
            var highestObserved = state.HighestObservedTime;
            var updatedTime = EffectiveTime();
            if (highestObserved is { } accepted && updatedTime < accepted)
                throw new InvalidOperationException("clock_rollback");
            state = state with
            {
                HighestObservedTime = updatedTime
            };
            var now = EffectiveTime();
            state = state with { HighestObservedTime = now };
            var expired = state.Snapshot.Subscription.ServiceValidUntil is not { } until
                || until <= now;
            // Entitlement past its end: the connection ends with traffic blocked.
            if (expired)
            {
                continuity.Block();
                tunnel.Disconnect(allow: false);
                state = state with
                {
                    DesiredConnected = false,
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.EntitlementExpired)
                    }
                };
                SaveState();
                return;
            }

            // When the server reports a recovered clock and the snapshot is no longer fresh at the
            // new time, the connection ends with ProfileExpired.
            if (result.ClockRecovered
                && !ClientSnapshotIsFresh(state.Snapshot, now))
            {
                continuity.Block();
                tunnel.Disconnect(allow: false);
                state = state with
                {
                    DesiredConnected = false,
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.ProfileExpired)
                    }
                };
                SaveState();
                return;
            }

            if (result.PayloadJson != authorityProfile)
            {
                try
                {
                    var candidateRoutes = XrayConfigurationBuilder.ParseCandidates(
                        result.PayloadJson);
                    // A changed profile is accepted only if it still lists the route currently in
                    // use. Dropping that route ends the connection instead of staging the profile.
                    var oldRouteStillAllowed = candidateRoutes.Any(route =>
                        route.RouteKey == state.Snapshot.Safety.ConnectedRoute);
                    if (!oldRouteStillAllowed)
                    {
                        continuity.Block();
                        tunnel.Disconnect(allow: false);
                        state = state with
                        {
                            DesiredConnected = false,
                            Snapshot = state.Snapshot with
                            {
                                Safety = ClientStateMachine.Transition(
                                    state.Snapshot.Safety,
                                    ConnectionEvent.ProfileExpired)
                            }
                        };
                    }
                    else
                    {
                        // The new payload is staged as the candidate slot, not made current, and
                        // the route lists are rebuilt from it. The keys are distinct by ordinal
                        // comparison, and the choices come from BuildRouteChoices.
                        state = state with { CandidateProfileJson =
                            result.PayloadJson,
                            CandidateProfileSequence = result.Sequence,
                            CandidateProfileValidUntil =
                                result.ProfileValidUntil,
                            Snapshot = state.Snapshot with
                            {
                                Subscription = state.Snapshot.Subscription with
                                {
                                    AvailableRoutes =
                                        [.. candidateRoutes.Select(
                                            route => route.RouteKey).Distinct(
                                            StringComparer.Ordinal)],
                                    AvailableRouteChoices =
                                        BuildRouteChoices(candidateRoutes)
                                }
                            }
                        };
                    }
                    SaveState();
                }
                catch (Exception exception) when (
                    exception is InvalidOperationException
                    || exception is JsonException)
                {
                    // A profile that fails to parse is logged by sanitized code only; nothing has
                    // been assigned before the parse, so state stays as it was.
                    logger.LogWarning(
                        "BRIRELIO rejected refreshed profile. Code={Code}",
                        SafeCode(exception.Message, "profile"));
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Rotates the slots. Current becomes previous and candidate becomes current, then the
    /// candidate fields are cleared. It throws profile_candidate_missing when no candidate JSON or
    /// expiry is stored.
    /// </summary>
    private void CommitCandidate()
    {
        if (state.CandidateProfileJson is null
            || state.CandidateProfileValidUntil is null)
            throw new InvalidOperationException(
                "profile_candidate_missing");
        state = state with
        {
            PreviousProfileJson = state.CurrentProfileJson,
            PreviousProfileSequence = state.CurrentProfileSequence,
            PreviousProfileValidUntil =
                state.CurrentProfileValidUntil,
            CurrentProfileJson = state.CandidateProfileJson,
            CurrentProfileSequence =
                state.CandidateProfileSequence,
            CurrentProfileValidUntil =
                state.CandidateProfileValidUntil,
            CandidateProfileJson = null,
            CandidateProfileSequence = 0,
            CandidateProfileValidUntil = null,
            CandidateStableSince = null
        };
        SaveState();
    }
    /// <summary>
    /// Handles a candidate profile that failed to connect. The candidate is kept, with its
    /// stability timer reset, in two cases: it is the only slot offering the manual route, or no
    /// valid current or previous profile remains. Otherwise it is dropped and route lists and mode
    /// are rebuilt from the current profile alone.
    /// </summary>
    private void RejectCandidate(DateTimeOffset effectiveTime)
    {
        var manualRoute = state.Snapshot.Subscription.RouteMode;
        // A manual route found only in the candidate slot keeps the candidate, since dropping it
        // would leave the chosen route unavailable.
        if (manualRoute != "auto"
            && state.CandidateProfileJson is { } candidateJson
            && SignedProfileContainsRoute(candidateJson, manualRoute)
            && !new[] {
                state.CurrentProfileJson,
                state.PreviousProfileJson }
                .Where(profile => profile is not null)
                .Any(profile => SignedProfileContainsRoute(
                    profile!,
                    manualRoute)))
        {
            state = state with
            {
                CandidateStableSince = null
            };
            SaveState();
            return;
        }
        // A fallback counts only if the current or previous slot has JSON and an expiry later than
        // effectiveTime.
        var fallbackAvailable = (state.CurrentProfileJson is not null
            && state.CurrentProfileValidUntil
            is { } currentValidUntil
            && currentValidUntil > effectiveTime)
            || (state.PreviousProfileJson is not null
            && state.PreviousProfileValidUntil
            is { } previousValidUntil
            && previousValidUntil > effectiveTime);
        if (!fallbackAvailable
            && state.CandidateProfileJson is not null
            && state.CandidateProfileValidUntil
            is { } candidateValidUntil
            && candidateValidUntil > effectiveTime)
        {
            state = state with
            {
                CandidateStableSince = null
            };
            SaveState();
            return;
        }
        // With no current profile both lists become empty. The previous slot is not consulted for
        // the lists.
        var remainingRoutes = state.CurrentProfileJson is null
            ? []
            : XrayConfigurationBuilder.ParseCandidates(
                state.CurrentProfileJson)
                .Select(route => route.RouteKey).Distinct(
                    StringComparer.Ordinal)
                .ToArray();
        var remainingChoices = state.CurrentProfileJson is null
            ? []
            : BuildRouteChoices(
                XrayConfigurationBuilder.ParseCandidates(
                    state.CurrentProfileJson));
        // The manual route mode survives only if the remaining routes list it. For example, a mode
        // of "r2" with remaining routes {"r1"} falls back to "auto".
        var requestedMode =
            state.Snapshot.Subscription.RouteMode == "auto"
            || remainingRoutes.Contains(
                state.Snapshot.Subscription.RouteMode,
                StringComparer.Ordinal)
            ? state.Snapshot.Subscription.RouteMode
            : "auto";
        state = state with
        {
            CandidateProfileJson = null,
            CandidateProfileSequence = 0,
            CandidateProfileValidUntil = null,
            CandidateStableSince = null,
            Snapshot = state.Snapshot with
            {
                Subscription = state.Snapshot.Subscription with
                {
                    RouteMode = requestedMode,
                    AvailableRoutes = remainingRoutes,
                    AvailableRouteChoices = remainingChoices
                }
            }
        };
        SaveState();
    }
    /// <summary>
    /// Stages the server's authority profile as the candidate when the current slots are unusable.
    /// It returns false if the authority profile is missing or expired, if the service end is
    /// unknown, or if parsing or building any route fails.
    /// </summary>
    private bool TryRestoreCandidateFromAuthority(
        DateTimeOffset effectiveTime)
    {
        if (state.AuthorityProfileJson is not { } profileJson)
            return false;
        if (state.AuthorityProfileValidUntil is not { } validUntil
            || validUntil <= effectiveTime)
            return false;
        if (state.Snapshot.Subscription.ServiceValidUntil is not { } serviceUntil)
            return false;
        try
        {
            // Builds a configuration for every route and discards the result, so one unbuildable
            // route rejects the whole profile before anything is staged.
            var restoredRoutes =
                XrayConfigurationBuilder.ParseCandidates(profileJson);
            foreach (var route in restoredRoutes)
                XrayConfigurationBuilder.Build(
                    profileJson,
                    route.RouteKey,
                    null);
            // The candidate's expiry is the earlier of the profile and service ends. For example,
            // a profile valid until 12:00 and a service valid until 11:00 give 11:00, and at 11:00
            // or later the restore returns false.
            var restoredUntil = validUntil < serviceUntil
                ? validUntil
                : serviceUntil;
            if (restoredUntil <= effectiveTime) return false;
            var restoredChoices = BuildRouteChoices(restoredRoutes);
            var restoredRouteKeys =
                restoredRoutes.Select(route => route.RouteKey)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var requestedMode =
                state.Snapshot.Subscription.RouteMode == "auto"
                || restoredRouteKeys.Contains(
                    state.Snapshot.Subscription.RouteMode,
                    StringComparer.Ordinal)
                ? state.Snapshot.Subscription.RouteMode
                : "auto";
            // The candidate takes the highest accepted sequence. A manual route mode missing from
            // these routes reverts to auto, and the diagnostic code is cleared.
            state = state with
            {
                CandidateProfileJson = profileJson,
                CandidateProfileSequence = state.HighestSequence,
                CandidateProfileValidUntil = restoredUntil,
                CandidateStableSince = null,
                Snapshot = state.Snapshot with
                {
                    Subscription = state.Snapshot.Subscription with
                    {
                        RouteMode = requestedMode,
                        AvailableRoutes = [.. restoredRouteKeys],
                        AvailableRouteChoices = restoredChoices
                    },
                    DiagnosticCode = null
                }
            };
            SaveState();
            return true;
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException)
        {
            logger.LogWarning(
                "BRIRELIO could not restore the accepted authority profile. Code={Code}",
                SafeCode(exception.Message, "profile_unavailable"));
            return false;
        }
    }
    /// <summary>
    /// Makes sure routing assets exist once per distinct payload. Listed network, I/O, access and
    /// operation errors return false after logging the type. Other exceptions, cancellation
    /// included, reach the caller.
    /// </summary>
    private async Task<bool> PrepareRoutingAssetsAsync(
        IEnumerable<string> profiles,
        CancellationToken cancellationToken)
    {
        try
        {
            foreach (var payload in profiles.Distinct(StringComparer.Ordinal))
                _ = await TrafficRoutingAssets.EnsureAsync(
                    payload,
                    cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            logger.LogWarning(
                "BRIRELIO routing asset preflight failed. Type={Type}",
                exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Keeps the first candidate per route key and drops those without a two-character effective
    /// country code. The rest are ordered by country, then primary role before others, then policy
    /// rank, then key. For example, DE reserve rank 1, DE primary rank 2 and AT reserve rank 0
    /// order as AT, DE primary, DE reserve. The second summary field is left empty.
    /// </summary>
    private static RouteChoiceSummary[] BuildRouteChoices(
        IEnumerable<RouteCandidate> candidates)
        => [.. candidates
            .GroupBy(route => route.RouteKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .Select(route => new
            {
                Route = route,
                CountryCode = CountryRouteFallback.EffectiveCountryCode(route)
                    ?? string.Empty
            })
            .Where(choice => choice.CountryCode.Length == 2)
            .OrderBy(choice => choice.CountryCode, StringComparer.Ordinal)
            .ThenBy(choice => choice.Route.Role == "primary" ? 0 : 1)
            .ThenBy(choice => choice.Route.PolicyRank)
            .ThenBy(choice => choice.Route.RouteKey, StringComparer.Ordinal)
            .Select(choice => new RouteChoiceSummary(
                choice.Route.RouteKey,
                string.Empty,
                choice.Route.LatencyMs,
                choice.Route.Role,
                choice.Route.PolicyRank,
                choice.Route.Bypass,
                choice.CountryCode))];

    private static bool ValidCountryCode(string value) =>
        value.Length == 2
        && value.All(character => character is
            >= 'a' and <= 'z' or >= 'A' and <= 'Z');

    /// <summary>
    /// Informational version of the assembly with build metadata after '+' removed, so "1.2.3+abc"
    /// yields "1.2.3". The literal fallback is used when the attribute is missing.
    /// </summary>
    private static string PresenceVersion => typeof(ClientCoordinator).Assembly
        .GetCustomAttributes<AssemblyInformationalVersionAttribute>()
        .SingleOrDefault()?.InformationalVersion.Split('+')[0] ?? "0.1.44";

    /// <summary>
    /// Sends a presence report for a live connection. Installation, exit country and time are
    /// captured under the gate, and the network call runs after the gate is released.
    /// </summary>
    public async Task ReportPresenceAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string installation;
        string countryCode;
        DateTimeOffset now;
        try
        {
            if (!state.DesiredConnected
                || state.Snapshot.Safety.State != ConnectionState.Connected
                || state.InstallationKey is not { } installationKey
                || state.AuthorityProfileJson is not { } authorityProfile
                || state.Snapshot.Safety.ConnectedRoute is null
                || !OfflineTimeReady())
                return;
            installation = installationKey;
            // The exit country is read from the connected route's entry in the authority profile
            // and upper-cased. Anything other than two letters A–Z cancels the report.
            countryCode = XrayConfigurationBuilder.ParseCandidates(authorityProfile)
                              .FirstOrDefault(route => route.RouteKey
                                              == state.Snapshot.Safety.ConnectedRoute)
                              ?.CountryCode?.ToUpperInvariant()
                          ?? string.Empty;
            if (countryCode.Length != 2
                || countryCode.Any(character => character is < 'A' or > 'Z'))
                return;
            now = EffectiveTime();
        }
        finally
        {
            gate.Release();
        }
        // The machine's region is sent only when it is two letters A–Z. An ArgumentException from
        // RegionInfo leaves it null, and the report is still sent.
        string? localCountry = null;
        try
        {
            var regional = RegionInfo.CurrentRegion.TwoLetterISORegionName
                .ToUpperInvariant();
            if (regional.Length == 2
                && regional.All(character => character is >= 'A' and <= 'Z'))
                localCountry = regional;
        }
        catch (ArgumentException)
        {
        }
        var payload = ClientPresence.Payload(
            "windows",
            PresenceVersion,
            localCountry,
            countryCode,
            now,
            null);
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity);
        await api.SubmitClientPresenceAsync(
            installation,
            payload,
            cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Starts a new observation epoch, so any observation captured under the old one is dropped
    /// before submission. It also cancels an in-progress probe, holding the same lock that sets and
    /// clears the probe source.
    /// </summary>
    public void InvalidateRouteObservations()
    {
        Interlocked.Exchange(
            ref observationNetworkEpoch,
            RouteObservation.RandomId());
        lock (operationSync)
            observationProbe?.Cancel();
    }
    /// <summary>
    /// Single-flight wrapper: a second concurrent call returns at once, and the flag is reset even
    /// when the core throws.
    /// </summary>
    public async Task ReportPreferredRouteAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.CompareExchange(ref observationInFlight, 1, 0) != 0) return;
        try { await ReportPreferredRouteCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { Interlocked.Exchange(ref observationInFlight, 0); }
    }
    private async Task ReportPreferredRouteCoreAsync(CancellationToken cancellationToken)
    {
        // The epoch is read before taking the gate. Invalidation at any later point is then
        // detected by the comparisons after the probe.
        var networkEpoch = Volatile.Read(ref observationNetworkEpoch);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string installation, profileJson; string preferred; long sequence, generation;
        try
        {
            // Observation runs only for a connected, auto-mode installation with an authority
            // profile and usable offline time.
            if (!state.DesiredConnected
                || state.Snapshot.Safety.State != ConnectionState.Connected
                || state.Snapshot.Subscription.RouteMode != "auto"
                || state.InstallationKey is not { } installationKey
                || state.AuthorityProfileJson is not { } authorityProfile
                || !OfflineTimeReady())
                return;
            installation = installationKey;
            profileJson = authorityProfile;
            sequence = state.HighestSequence;
            generation = continuity.Snapshot.Generation;
            // The preferred route is the first primary route with policy rank 0 in the authority
            // profile. Without one there is nothing to observe.
            var preferredCandidate = XrayConfigurationBuilder.ParseCandidates(profileJson)
                .FirstOrDefault(route => route.Role == "primary" && route.PolicyRank == 0);
            if (preferredCandidate is null) return;
            preferred = preferredCandidate.RouteKey;
            // Hex SHA-256 of the preferred route's probe configuration, built with the same third
            // argument as the check in EnforceAccessBoundaryAsync. It identifies the transport
            // independently of route keys.
            var preferredTransportDigest = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(
                    XrayConfigurationBuilder.BuildProbe(
                        profileJson,
                        preferred,
                        12345))));
            // A new network epoch or a changed preferred transport calls FailbackFailed on the
            // recovery tracker, and the pair is remembered so this happens once per change.
            if (previousObservationEpoch != networkEpoch
                || previousPreferredTransport != preferredTransportDigest)
            {
                preferredRecovery.FailbackFailed(DateTimeOffset.UtcNow);
                previousObservationEpoch = networkEpoch;
                previousPreferredTransport = preferredTransportDigest;
                SaveState();
            }
        }
        finally { gate.Release(); }
        RouteProbeSummary summary;
        // Probes the preferred route for at most 15 s. The source is published under operationSync
        // so invalidation, connects and failures can cancel it.
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            lock (operationSync) observationProbe = deadline;
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                summary = await tunnel.ObserveRouteAsync(
                    profileJson,
                    preferred,
                    deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A timeout or internal cancellation becomes an empty summary of 0 and 0, so the
                // flow continues. Cancellation by the caller's token still propagates.
                summary = new RouteProbeSummary(0, 0);
            }
            finally { lock (operationSync) observationProbe = null; }
        }
        JsonElement? payload = null;
        long? recoveryGeneration = null;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // After the probe, everything captured before must still hold: generation, desire,
            // Connected state, auto mode, installation, sequence and epoch. Otherwise the result
            // is dropped.
            if (!continuity.IsCurrent(generation) || !state.DesiredConnected
                || state.Snapshot.Safety.State != ConnectionState.Connected
                || state.Snapshot.Subscription.RouteMode != "auto"
                || state.InstallationKey != installation || state.HighestSequence != sequence
                || networkEpoch != Volatile.Read(ref observationNetworkEpoch)) return;
            // The policy rank of the route actually in use goes into the payload only when it is
            // 0, 1 or 2; any other value or a missing route sends null.
            var preferredPolicy = XrayConfigurationBuilder.ParseCandidates(profileJson)
                .FirstOrDefault(route => route.RouteKey == state.Snapshot.Safety.ConnectedRoute)?.PolicyRank;
            payload = RouteObservation.Payload(
                sequence,
                networkEpoch,
                preferredPolicy is >= 0 and <= 2 ? preferredPolicy : null,
                summary,
                TunnelSupervisor.HasPhysicalInterface(),
                EffectiveTime());
            var now = DateTimeOffset.UtcNow;
            // When the tracker accepts this probe result, the client switches back to the
            // preferred route. The tunnel is dropped with traffic blocked, a reconnect plan is
            // requested, and the state shows Recovering with primary_recovery_ready.
            if (preferredRecovery.RecordPrimaryProbe(summary.Healthy, now))
            {
                preferredRecovery.FailbackFailed(now);
                Selector(installation).RecordStableSuccess(
                    preferred,
                    EffectiveTime(),
                    30);
                tunnel.Disconnect(allow: false);
                var plan = continuity.RequestConnect(now, reconnecting: true);
                recoveryGeneration = plan.Generation;
                state = state with { LastFullFlowAt = null, RecoveryAttempt = 0, RetryNotBefore = plan.ExecuteAt,
                    Snapshot = state.Snapshot with { Safety = state.Snapshot.Safety with
                        { State = ConnectionState.Recovering, ProtectionEngaged = true, ConnectedRoute = null, MessageCode = "primary_recovery_ready" },
                        DiagnosticCode = "primary_recovery_ready" } };
            }
            SaveState();
        }
        finally { gate.Release(); }
        // The reconnect runs after the gate is released because ConnectAsync takes the gate
        // itself. The observation is not submitted on this path.
        if (recoveryGeneration is { } readyGeneration)
        {
            _ = await ConnectAsync(readyGeneration, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (payload is null) return;
        // Re-checks the epoch right before sending, in case the network changed while the gate was
        // being released.
        if (networkEpoch != Volatile.Read(ref observationNetworkEpoch)) return;
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity);
        await api.SubmitRouteObservationAsync(installation, payload.Value, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Replaces the pending activation exchange and persists it at once, so the exchange's phase
    /// and attempt count survive a restart.
    /// </summary>
    private void SetPendingActivationExchange(PendingActivationExchange? pending)
    {
        state = state with { PendingActivationExchange = pending };
        SaveState();
    }
    /// <summary>
    /// Activates with a token from the user or from pairing. It fetches the activation result,
    /// checks the installation key and entitlement, then delegates to RefreshInstallationAsync with
    /// persistence on. A pending exchange record tracks the result and failures across calls.
    /// </summary>
    private async Task<PipeResponse> ActivateAsync(string activationToken, CancellationToken cancellationToken)
    {
        // Returns already_activated when an installation key exists and no revocation is latched.
        // A revoked installation may activate again.
        if (state.InstallationKey is not null && !state.Snapshot.Safety.RevokedLatched) return Success("already_activated");
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity);
        ActivationApiResult result;
        // With a pending exchange, an API error whose code equals the stored ErrorCode resumes
        // with the stored result. A different code is rethrown as is, because a throw inside a
        // catch is not handled by the sibling catch below, so session errors then stay unmapped.
        try { result = await api.ActivateAsync(activationToken, identity.PublicKey, cancellationToken).ConfigureAwait(false); }
        catch (ControlApiException exception) when (state.PendingActivationExchange is { } pending)
        {
            if (!string.Equals(exception.Code, pending.ErrorCode, StringComparison.Ordinal)) throw;
            result = pending.Result;
        }
        catch (ControlApiException exception) when (exception.Code is "session_not_found" or "session_expired")
        {
            // Without a pending exchange, the two session codes become activation-specific codes
            // for the UI.
            throw new ControlApiException(
                exception.Code == "session_expired"
                    ? "activation_session_expired"
                    : "activation_session_invalid",
                "Activation session is invalid.");
        }
        // An installation remembered from an earlier expired attempt must match the one the server
        // returns.
        if (state.PendingInstallationKey is { } pendingInstallation && !string.Equals(result.InstallationKey, pendingInstallation, StringComparison.Ordinal)) throw new InvalidOperationException("activation_installation_mismatch");
        var exchange = state.PendingActivationExchange;
        // A fresh result that is not yet ready replaces the stored one in the pending exchange.
        if (exchange is not null && !ReferenceEquals(exchange.Result, result) && !result.IsReady)
        {
            exchange = exchange with { Result = result };
            SetPendingActivationExchange(exchange);
        }
        // Effective time is the later of the wall clock and the anchored offline time, so setting
        // the system clock back does not extend access.
        var effectiveTime = Max(DateTimeOffset.UtcNow,
            state.ClockAnchor?.EffectiveTime ?? DateTimeOffset.MinValue);
        // Expired access ends the exchange as Terminal with access_expired and is reported as a
        // failure.
        if (result.ServiceValidUntil is { } serviceUntil && serviceUntil <= effectiveTime)
        {
            SetPendingActivationExchange(new PendingActivationExchange(
                result,
                PendingActivationPhase.Terminal,
                "access_expired"));
            return Failure("access_expired");
        }
        PipeResponse response;
        try
        {
            response = await RefreshInstallationAsync(
                result.InstallationKey,
                persistInstallation: true,
                cancellationToken,
                result.Profile).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Counts failures of the stored exchange only, checked by reference, and the error is
            // rethrown either way. For example, Attempt 0 becomes 1 and enters the Refresh phase
            // with a retry 30 s later, and Attempt 2 becomes 3 and becomes Terminal. Cancellation
            // is not counted.
            if (exchange is null || !ReferenceEquals(state.PendingActivationExchange, exchange)) throw;
            var current = exchange with { Attempt = exchange.Attempt + 1 };
            if (current.Attempt >= 3)
            {
                SetPendingActivationExchange(current with { Phase = PendingActivationPhase.Terminal, ReasonCode = ClientControlException.Classify(exception, "activation_refresh_failed") });
            }
            else
            {
                SetPendingActivationExchange(current with { Phase = PendingActivationPhase.Refresh, ReasonCode = ClientControlException.Classify(exception, "activation_refresh_failed"), RetryNotBefore = DateTimeOffset.UtcNow.AddSeconds(30) });
            }
            throw;
        }
        // Success clears the exchange only if it is still the one this call worked with.
        if (exchange is not null && ReferenceEquals(state.PendingActivationExchange, exchange)) SetPendingActivationExchange(null);
        return response;
    }
    /// <summary>
    /// Creates or resumes a pairing for a device that is not activated. An unexpired pairing is
    /// reused when CanReuse allows it. Otherwise it is polled, and that result is returned if it
    /// activated the device or is still preparing. A fresh pairing is created in all other cases,
    /// including after expiry.
    /// </summary>
    private async Task<PipeResponse> BeginPairingAsync(CancellationToken cancellationToken)
    {
        if (state.Snapshot.Subscription.IsActivated) return Failure("pairing_already_activated");
        if (state.PendingPairing is { } existing && existing.ExpiresAt > DateTimeOffset.UtcNow)
        {
            if (existing.CanReuse(DateTimeOffset.UtcNow))
                return Success() with { Pairing = PairingView(existing.PreparationStatus) };
            var polled = await PollPairingAsync(cancellationToken).ConfigureAwait(false);
            if (polled.Snapshot.Subscription.IsActivated
                || polled.Pairing?.Status == "preparing")
                return polled;
        }
        // The pairing secret is 32 random bytes, Base64Url-encoded. It is sent to the server and
        // saved in the pending pairing state.
        var secret = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity); var result = await api.CreatePairingAsync(secret, cancellationToken).ConfigureAwait(false);
        state = state with { PendingPairing = new PendingPairingState(result.PairingKey, secret, Guid.NewGuid().ToString("D"), result.DisplayCode, result.VisualFingerprint, result.ExpiresAt, result.TelegramStartParameter, "pending", null, "configuring", null, result.ConfirmationExpiresAt) };
        SaveState();
        return Success() with { Pairing = PairingView("pending") };
    }
    private PairingView PairingView(string status)
    {
        var pending = state.PendingPairing ?? throw new InvalidOperationException("pairing_not_started");
        return new(
            status,
            pending.DisplayCode,
            pending.VisualFingerprint,
            pending.ExpiresAt,
            pending.TelegramStartParameter,
            pending.PreparationStage,
            pending.AccessStatus,
            pending.ConfirmationExpiresAt);
    }
    /// <summary>
    /// Polls the server for the pairing result and finishes activation once it is ready. An expired
    /// pairing without a secret, or a server answer of pairing_unavailable, discards the pairing
    /// and reports pairing_expired.
    /// </summary>
    private async Task<PipeResponse> PollPairingAsync(CancellationToken cancellationToken)
    {
        var pending = state.PendingPairing ?? throw new InvalidOperationException("pairing_not_started");
        if (pending.ActivationSecret is null && pending.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            state = state with { PendingPairing = null };
            SaveState();
            return Failure("pairing_expired");
        }
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity);
        PairingPollApiResult result;
        try
        {
            // Once a secret has been received, the server is not polled again; a ready result is
            // built locally, so a failed activation is retried with the same secret.
            result = pending.ActivationSecret is null
                ? await api.PollPairingAsync(pending, cancellationToken).ConfigureAwait(false)
                : new PairingPollApiResult(
                    "ready",
                    pending.ActivationSecret,
                    null,
                    "configuring",
                    null);
        }
        catch (ControlApiException exception) when (exception.Code == "pairing_unavailable")
        {
            state = state with { PendingPairing = null };
            SaveState();
            return Failure("pairing_expired");
        }
        // While pending or preparing, the status fields are updated. The expiry can only move
        // earlier, never later.
        if (result.Status is "pending" or "preparing")
        {
            state = state with
            {
                PendingPairing = pending with
                {
                    PreparationStatus = result.Status,
                    PreparationStage = result.PreparationStage,
                    AccessStatus = result.AccessStatus,
                    ExpiresAt = result.ExpiresAt is { } expiresAt
                        && expiresAt < pending.ExpiresAt
                            ? expiresAt
                            : pending.ExpiresAt
                }
            };
            SaveState();
            return Success() with
            {
                Pairing = PairingView(result.Status)
            };
        }
        // A result without an activation secret is rejected. The secret is saved before activation
        // so a failed or interrupted activation can resume.
        var activationSecret = result.ActivationSecret
            ?? throw new InvalidOperationException("pairing_response_invalid");
        state = state with { PendingPairing = pending with { ActivationSecret = activationSecret } };
        SaveState();
        // Pairing state is cleared only after a successful activation; a failure keeps the secret
        // for the next poll.
        var resumed = await ActivateAsync(activationSecret, cancellationToken).ConfigureAwait(false);
        if (resumed.Success)
        {
            state = state with { PendingPairing = null };
            SaveState();
        }
        return resumed;
    }
    private async Task<PipeResponse> RefreshAsync(CancellationToken cancellationToken)
    {
        // An installation left pending by an expired activation takes priority and is refreshed
        // with persistence on, which completes its activation once access is valid again.
        var installation = state.PendingInstallationKey ?? state.InstallationKey
            ?? throw new InvalidOperationException("activation_required");
        return await RefreshInstallationAsync(
                installation,
                state.PendingInstallationKey is not null,
                cancellationToken).ConfigureAwait(false);
    }
    private async Task<PipeResponse> RedeemPromoAsync(
        string promoCode,
        CancellationToken cancellationToken)
    {
        // After redeeming, the profile is fetched again so the new entitlement shows up at once;
        // the installation key is not persisted again.
        var installation = state.InstallationKey
            ?? throw new InvalidOperationException("activation_required");
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity);
        await api.RedeemPromoAsync(installation, promoCode, cancellationToken)
            .ConfigureAwait(false);
        return await RefreshInstallationAsync(
            installation,
            persistInstallation: false,
            cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Fetches, or takes the prefetched, signed profile for an installation and folds it into
    /// state. It checks entitlement, eligible routes and identity labels, updates the authority
    /// profile and the profile slots, schedules the next background refresh, and on activation
    /// resets the tunnel and optionally starts connecting.
    /// </summary>
    private async Task<PipeResponse> RefreshInstallationAsync(string installation, bool persistInstallation, CancellationToken cancellationToken, ProfileApiResult? prefetched = null)
    {
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        using var api = new ControlApiClient(configuration.ControlOrigin, identity);
        var result = prefetched ?? await api.GetProfileAsync(installation, cancellationToken).ConfigureAwait(false);
        var effectiveTime = Max(DateTimeOffset.UtcNow, state.ClockAnchor?.EffectiveTime
            ?? DateTimeOffset.MinValue);
        // Expired access is not applied. When persisting, the installation is remembered as
        // pending together with a new clock anchor, so a later refresh can finish activation.
        if (result.ServiceValidUntil is { } serviceUntil && serviceUntil <= effectiveTime)
        {
            if (persistInstallation)
            {
                state = state with
                {
                    PendingInstallationKey = installation,
                    PendingInstallationExpiresAt =
                        result.InstallationValidUntil,
                    ClockAnchor = new OfflineClockAnchor(
                        BootIdentity.Read(),
                        Environment.TickCount64,
                        DateTimeOffset.UtcNow)
                };
                SaveState();
            }
            return Failure("access_expired");
        }
        var currentSafety = state.Snapshot.Safety;
        var candidates = XrayConfigurationBuilder.ParseCandidates(result.PayloadJson);
        // Clearing the cached selector makes the next Selector call rebuild it from the saved
        // route history.
        routeSelector = null; routeSelectorInstallation = null;
        state = state with { HighestObservedTime = effectiveTime };
        // At least one route must be eligible at the effective time, or the profile is rejected as
        // profile_unavailable before anything else changes.
        var eligibleNow = candidates.Where(route => route.EligibleAt(effectiveTime)).ToArray();
        if (eligibleNow.Length == 0) throw new InvalidOperationException("profile_unavailable");
        // Without a pending installation, PairActivation derives the safety state from the current
        // activation and persistence flag. A pending one is treated as a verified trusted profile.
        var verifiedSafety = state.PendingInstallationKey is null
            ? ClientStateMachine.PairActivation(
                currentSafety,
                state.Snapshot.Subscription.IsActivated,
                persistInstallation)
            : ClientStateMachine.Transition(currentSafety, ConnectionEvent.TrustedProfileVerified);
        Selector(installation).RetainOnly(candidates.Select(route => route.RouteKey));
        // CustomerUserInfo splits at the first ':' only, so "a:b:c" gives "a" and "b:c". A value
        // without ':' or an expired entitlement rejects the profile.
        var publicIdentity = result.CustomerUserInfo.Split(':', 2);
        if (publicIdentity.Length != 2
            || result.EntitlementValidUntil is not { } profileEntitlementExpiresAt
            || profileEntitlementExpiresAt <= effectiveTime)
            throw new InvalidOperationException("profile_unavailable");
        var routes = eligibleNow.Select(route => route.RouteKey).ToArray();
        var routeChoices = BuildRouteChoices(eligibleNow);
        // With both a current profile and a candidate, ConnectionContinuity.CandidatePromotion
        // picks which becomes current, given whether the authority payload differs from the
        // candidate. With a current profile and no candidate, the current one stays.
        var nextCurrentProfile = state.CurrentProfileJson is null
            ? null
            : state.CandidateProfileJson is null
                ? state.CurrentProfileJson
                : ConnectionContinuity.CandidatePromotion(
                    !string.Equals(
                        state.AuthorityProfileJson,
                        state.CandidateProfileJson,
                        StringComparison.Ordinal),
                    state.CurrentProfileJson,
                    state.CandidateProfileJson);
        // The snapshot's profile sequence and expiry follow whichever JSON was chosen as current;
        // the next line does the same for the expiry.
        var nextCurrentSequence = state.CurrentProfileJson is null
            ? result.Sequence
            : state.CandidateProfileJson is null
                ? state.CurrentProfileSequence
                : nextCurrentProfile == state.CandidateProfileJson
                    ? state.CandidateProfileSequence
                    : state.CurrentProfileSequence;
        var nextCurrentValidUntil = state.CurrentProfileJson is null
            ? result.ProfileValidUntil
            : state.CandidateProfileJson is null
                ? state.CurrentProfileValidUntil
                : nextCurrentProfile == state.CandidateProfileJson
                    ? state.CandidateProfileValidUntil
                    : state.CurrentProfileValidUntil;
        // Persisting sets a 15-minute pending-installation expiry and a new clock anchor. The
        // signing key fields keep their first stored value. When the current profile is kept, the
        // fetched payload is staged as candidate. A manual route mode absent from the eligible
        // routes reverts to auto.
        state = state with
        {
            PendingInstallationKey = persistInstallation ? installation : state.PendingInstallationKey,
            PendingInstallationExpiresAt = persistInstallation
                ? DateTimeOffset.UtcNow.AddMinutes(15)
                : state.PendingInstallationExpiresAt,
            ProfileSigningKeyId = state.ProfileSigningKeyId ?? configuration.ProfileSigningKeyId,
            ProfileSigningPublicKey = state.ProfileSigningPublicKey ?? configuration.ProfileSigningPublicKey,
            InstallationKey = persistInstallation ? installation : state.InstallationKey,
            AuthorityProfileJson = result.PayloadJson,
            AuthorityProfileValidUntil = result.ProfileValidUntil,
            HighestSequence = result.Sequence,
            CurrentProfileJson = nextCurrentProfile
                ?? state.CurrentProfileJson,
            CurrentProfileSequence = nextCurrentProfile is null
                ? result.Sequence
                : state.CurrentProfileSequence,
            CurrentProfileValidUntil = nextCurrentProfile is null
                ? result.ProfileValidUntil
                : state.CurrentProfileValidUntil,
            CandidateProfileJson = nextCurrentProfile == state.CandidateProfileJson
                ? state.CandidateProfileJson
                : nextCurrentProfile is null ? null : result.PayloadJson,
            CandidateProfileSequence = nextCurrentProfile is null
                ? 0
                : nextCurrentProfile == state.CandidateProfileJson
                    ? state.CandidateProfileSequence
                    : result.Sequence,
            CandidateProfileValidUntil = nextCurrentProfile is null
                ? null
                : nextCurrentProfile == state.CandidateProfileJson
                    ? state.CandidateProfileValidUntil
                    : result.ProfileValidUntil,
            ClockAnchor = persistInstallation ? new OfflineClockAnchor(
                BootIdentity.Read(),
                Environment.TickCount64, DateTimeOffset.UtcNow) : state.ClockAnchor,
            Snapshot = state.Snapshot with
            {
                Subscription = state.Snapshot.Subscription with
                {
                    StableUserInfo = publicIdentity[0],
                    StableLabel = publicIdentity[1],
                    ServiceExpiresAt = result.ServiceValidUntil,
                    ServiceValidUntil = result.ServiceValidUntil,
                    SignedPolicyExpiresAt =
                        result.SignedPolicyExpiresAt,
                    EntitlementSequence = result.Sequence,
                    EntitlementValidUntil = result.ServiceValidUntil,
                    ProfileSequence = nextCurrentSequence,
                    ProfileValidUntil = nextCurrentValidUntil,
                    IsActivated = true,
                    AvailableRoutes = routes,
                    AvailableRouteChoices = routeChoices,
                    RouteMode = routes.Contains(state.Snapshot.Subscription.RouteMode, StringComparer.Ordinal) ? state.Snapshot.Subscription.RouteMode : "auto"
                },
                Safety = verifiedSafety,
                DiagnosticCode = null
            }
        };
        SaveState();
        // The accepted profile is refreshed when ProfileRefreshSchedule says, kept as a tick count.
        var refreshDue = ProfileRefreshSchedule.NextDue(effectiveTime, result.ProfileValidUntil ?? profileEntitlementExpiresAt,
            eligibleNow.Select(route => route.RouteValidUntil), installation);
        // Converts the due time into a tick deadline. For example, due 10 minutes after
        // effectiveTime gives now plus 600,000 ms, and a past due time clamps to 0 so the next
        // check runs at once.
        Volatile.Write(ref profileRefreshNotBefore, Environment.TickCount64 + Math.Max(0, (long)(refreshDue - effectiveTime).TotalMilliseconds));
        // A newly activated installation starts from direct access. With auto-start on, a connect
        // is planned and protection engaged right away.
        if (persistInstallation)
        {
            tunnel.Disconnect(allow: true);
            if (state.Snapshot.Subscription.AutoStartEnabled)
            {
                var activationPlan = continuity.RequestConnect(EffectiveTime());
                state = state with
                {
                    DesiredConnected = true,
                    RetryNotBefore = activationPlan.ExecuteAt
                };
                SaveState();
                tunnel.EngageProtection();
            }
        }
        return Success();
    }
    private async Task<PipeResponse> StartExplicitConnectAsync(
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ContinuityPlan plan;
        try
        {
            // Handles a user connect under the gate: revocation throws, and a missing activation
            // fails. The method validates time, entitlement and profiles, prepares routing assets,
            // engages protection and requests a plan, then releases the gate and hands the plan's
            // generation to ConnectAsync.
            if (state.Snapshot.Safety.RevokedLatched)
                throw new InvalidOperationException("installation_revoked");
            if (!state.Snapshot.Subscription.IsActivated
                || state.InstallationKey is null)
                return Failure("activation_required");
            // Without usable offline time, traffic is blocked and an online refresh is tried. If
            // that fails, traffic is released again unless the kill switch is on, and the connect
            // fails.
            if (!OfflineTimeReady())
            {
                tunnel.EngageProtection();
                try
                {
                    _ = await RefreshAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (
                    exception is not OperationCanceledException)
                {
                    if (!state.Snapshot.Subscription.KillSwitchEnabled)
                        ReleaseFailedConnectionLocked("online_time_refresh_required");
                    return Failure("online_time_refresh_required");
                }
            }
            var effectiveTime = EffectiveTime();
            state = state with
            {
                HighestObservedTime = effectiveTime
            };
            // An expired or missing service end goes to BlockAccess, which cancels work and honors
            // the kill switch.
            if (state.Snapshot.Subscription.ServiceValidUntil is not { } serviceUntil
                || serviceUntil <= effectiveTime)
                return BlockAccess(ConnectionEvent.EntitlementExpired, "entitlement_expired");
            var availableProfiles = ConnectionProfiles(effectiveTime, false);
            var manualRoute = state.Snapshot.Subscription.RouteMode;
            // A manual route absent from every valid slot may still be served by restoring the
            // authority profile as candidate, when that profile lists the route.
            if (manualRoute != "auto"
                && !availableProfiles.Any(profile =>
                    SignedProfileContainsRoute(profile.PayloadJson, manualRoute)))
            {
                if (state.AuthorityProfileJson is { } authorityProfile
                    && SignedProfileContainsRoute(authorityProfile, manualRoute)
                    && TryRestoreCandidateFromAuthority(effectiveTime))
                    availableProfiles = ConnectionProfiles(effectiveTime, false);
            }
            // No usable profile: restoring from the authority profile is tried first, then a full
            // online refresh. Only if both leave nothing does the connect fail with
            // profile_unavailable.
            if (availableProfiles.Count == 0)
            {
                if (!TryRestoreCandidateFromAuthority(effectiveTime))
                {
                    var refreshed = await RefreshAsync(cancellationToken).ConfigureAwait(false);
                    if (!refreshed.Success) return refreshed;
                    effectiveTime = EffectiveTime();
                }
                availableProfiles = ConnectionProfiles(effectiveTime, false);
                if (availableProfiles.Count == 0)
                    return Failure("profile_unavailable");
            }
            // Missing routing assets release traffic to direct and fail before any tunnel work
            // starts.
            if (!await PrepareRoutingAssetsAsync(
                availableProfiles.Select(profile => profile.PayloadJson),
                cancellationToken).ConfigureAwait(false))
            {
                ReleaseFailedConnectionLocked("traffic_assets_unavailable");
                return Failure("traffic_assets_unavailable");
            }
            tunnel.EngageProtection();
            plan = continuity.RequestConnect(DateTimeOffset.UtcNow, false);
            state = state with
            {
                DesiredConnected = true,
                LastFullFlowAt = null,
                RecoveryAttempt = 0,
                RetryNotBefore = plan.ExecuteAt,
                Snapshot = state.Snapshot with
                {
                    Safety = ClientStateMachine.Transition(
                        state.Snapshot.Safety,
                        ConnectionEvent.ProfileReady),
                    DiagnosticCode = null
                }
            };
            SaveState();
        }
        finally { gate.Release(); }
        // Runs after the gate is released; ConnectAsync takes the gate again itself.
        return await ConnectAsync(plan.Generation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Performs one connection attempt for a continuity generation. It validates under the gate,
    /// releases the gate while racing and starting routes profile by profile within a shared
    /// deadline, then re-takes the gate to commit. A result for a generation that is no longer
    /// current, or after the connection stopped being wanted, is discarded as operation_superseded.
    /// </summary>
    private async Task<PipeResponse> ConnectAsync(
        long generation,
        CancellationToken cancellationToken)
    {
        // Starting an operation cancels any earlier connect and observation probe. The finally
        // block below clears and disposes this one.
        var operation = BeginActiveOperation(generation, cancellationToken);
        var operationToken = operation.Token;
        var gateHeld = false;
        try
        {
            operationToken.ThrowIfCancellationRequested();
            // State is read and updated under the gate until probing starts.
            await gate.WaitAsync(operationToken).ConfigureAwait(false);
            gateHeld = true;
            if (state.Snapshot.Safety.RevokedLatched)
                throw new InvalidOperationException("installation_revoked");
            if (!state.Snapshot.Subscription.IsActivated
                || state.InstallationKey is not { } installation)
                return Failure("activation_required");
            var effectiveTime = EffectiveTime();
            state = state with
            {
                HighestObservedTime = effectiveTime
            };
            if (state.Snapshot.Subscription.ServiceValidUntil is not { } serviceUntil
                || serviceUntil <= effectiveTime)
                return BlockAccess(ConnectionEvent.EntitlementExpired, "entitlement_expired");
            // Recovery mode applies only when continuity is Reconnecting on this same generation.
            // It puts the candidate slot last, keeps the selector's recovery ordering and drops
            // the startup allowance from the deadline.
            var captured = continuity.Snapshot;
            var retryingCurrentRecovery =
                captured.Generation == generation
                && captured.Phase == ContinuityPhase.Reconnecting;
            var availableProfiles = ConnectionProfiles(
                effectiveTime,
                retryingCurrentRecovery);
            // With no usable profiles, a disabled kill switch releases traffic. An enabled one
            // keeps traffic blocked and records RoutesChanged.
            if (availableProfiles.Count == 0)
            {
                if (!state.Snapshot.Subscription.KillSwitchEnabled)
                {
                    ReleaseFailedConnectionLocked("profile_unavailable");
                    return Failure("profile_unavailable");
                }
                tunnel.EngageProtection();
                state = state with
                {
                    Snapshot = state.Snapshot with
                    {
                        Safety = ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.RoutesChanged)
                    }
                };
                SaveState();
                return Failure("profile_unavailable");
            }
            var safetyAfterReady = ClientStateMachine.Transition(
                state.Snapshot.Safety,
                ConnectionEvent.ProfileReady);
            // The selector's policy comes from the signed authority profile when present,
            // otherwise the default. Its timeouts shape the deadlines below.
            var currentSelector = Selector(installation);
            var selectionPolicy =
                state.AuthorityProfileJson is { } trustedPolicyJson
                    ? ClientSelectionPolicy.Parse(trustedPolicyJson)
                    : ClientSelectionPolicy.Default;
            currentSelector.Policy = selectionPolicy;
            // The gate is released for the slow probing phase, so disconnects, route-mode changes
            // and boundary checks can run meanwhile. Their effects are caught at commit through
            // IsCurrent and DesiredConnected, or through operation cancellation.
            gate.Release();
            gateHeld = false;

            TunnelStartResult? startResult = null;
            ConnectionProfileSlot? winningProfile = null;
            string? winningRoutePriority = null;
            // Set when a candidate slot could not be scheduled or produced no accepted start. The
            // commit then calls RejectCandidate.
            var candidateFailed = false;
            // The elapsed time is measured from here across all profiles, so later profiles get
            // only what remains of one overall deadline.
            var firstAttemptedAt = Stopwatch.GetTimestamp();
            // Counts tunnel starts across all profiles together; the inner loop stops after 3.
            var attemptsStarted = 0;
            var connectDeadlineExpired = false;
            foreach (var profile in availableProfiles)
            {
                IReadOnlyList<ScheduledRoute> schedule;
                try
                {
                    var candidateRoutes = XrayConfigurationBuilder.ParseCandidates(
                        profile.PayloadJson);
                    // Each slot's routes are reduced to those also in the authority profile whose
                    // transport matches it, and replaced by the authority's entries. Policy fields
                    // such as role and rank therefore come from the signed profile.
                    if (state.AuthorityProfileJson is { } authoritativeProfile)
                    {
                        var signedPolicyByRoute = XrayConfigurationBuilder
                            .ParseCandidates(authoritativeProfile)
                            .ToDictionary(
                                route => route.RouteKey,
                                StringComparer.Ordinal);
                        candidateRoutes =
                            [.. candidateRoutes
                                .Where(route =>
                                    signedPolicyByRoute.ContainsKey(route.RouteKey)
                                    && XrayConfigurationBuilder.SameTransport(
                                        profile.PayloadJson,
                                        authoritativeProfile,
                                        route.RouteKey))
                                .Select(route => signedPolicyByRoute[route.RouteKey])];
                    }
                    // Auto mode lets the selector build the schedule. Manual mode takes at most
                    // three routes from CountryRouteFallback in the selector's manual ordering,
                    // each scheduled with 0.
                    var routeMode = state.Snapshot.Subscription.RouteMode;
                    if (routeMode == "auto")
                    {
                        schedule = currentSelector.Schedule(
                            candidateRoutes,
                            effectiveTime,
                            retryingCurrentRecovery);
                        if (schedule.Count == 0)
                            throw new InvalidOperationException("route_unavailable");
                    }
                    else
                    {
                        var selectedCandidates = CountryRouteFallback.Select(
                            routeMode,
                            currentSelector.OrderedForManualSelection(
                                candidateRoutes,
                                effectiveTime));
                        if (selectedCandidates.Count == 0)
                            throw new InvalidOperationException("route_unavailable");
                        schedule = [.. selectedCandidates.Take(3).Select(route => new ScheduledRoute(
                            route,
                            0))];
                    }
                    logger.LogInformation(
                        "BRIRELIO route schedule Recovery={Recovery} Count={Count} Classes={Classes}",
                        retryingCurrentRecovery,
                        schedule.Count,
                        string.Join(",", schedule.Select(attempt
                            => attempt.Route.FailureClass)));
                }
                catch (Exception exception) when (
                    exception is not OperationCanceledException)
                {
                    // A scheduling error in a candidate slot moves on to the next slot. In a
                    // current or previous slot it ends the attempt with a sanitized code.
                    if (profile.IsCandidate)
                    {
                        candidateFailed = true;
                        continue;
                    }
                    startResult = new TunnelStartResult(
                        false,
                        string.Empty,
                        SafeCode(exception.Message, "route_unavailable"));
                    break;
                }
                // Example: an OverallTimeoutMs of 20,000 with 8 s already spent leaves 12 s, plus
                // the initial startup allowance when not recovering. Zero or less stops with the
                // deadline expired.
                var overallDeadline = TimeSpan.FromMilliseconds(
                    selectionPolicy.OverallTimeoutMs)
                    + (retryingCurrentRecovery
                        ? TimeSpan.Zero
                        : FailoverTimingPolicy
                            .InitialConnectionStartupAllowance);
                var remainingDeadline = overallDeadline
                    - Stopwatch.GetElapsedTime(firstAttemptedAt);
                if (remainingDeadline <= TimeSpan.Zero)
                {
                    connectDeadlineExpired = true;
                    break;
                }
                using var deadline =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        operationToken);
                deadline.CancelAfter(remainingDeadline);
                var scheduledRoutes = schedule.ToList();
                // Each round races the first policy tier of the remaining schedule. Losing routes
                // are recorded and removed, and a winner gets a tunnel start.
                while (scheduledRoutes.Count > 0
                    && attemptsStarted < 3)
                {
                    var tierRoutes =
                        RouteSelector.FirstPolicyTier(scheduledRoutes);
                    RouteCandidate? winner;
                    try
                    {
                        winner = await RouteRace
                            .FirstAuthenticatedAsync(
                                tierRoutes,
                                async (route, token) =>
                                {
                                    // Each probe has its own AttemptTimeoutMs limit. A timeout of
                                    // that attempt alone counts as a failed probe, while
                                    // cancellation of the race token propagates.
                                    using var attempt =
                                        CancellationTokenSource
                                            .CreateLinkedTokenSource(token);
                                    attempt.CancelAfter(
                                        selectionPolicy.AttemptTimeoutMs);
                                    try
                                    {
                                        return await tunnel.ProbeRouteAsync(
                                            profile.PayloadJson,
                                            route.RouteKey,
                                            attempt.Token).ConfigureAwait(false);
                                    }
                                    catch (OperationCanceledException)
                                        when (!token.IsCancellationRequested)
                                    {
                                        return false;
                                    }
                                },
                                remainingDeadline,
                                deadline.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (!operationToken.IsCancellationRequested)
                    {
                        connectDeadlineExpired = true;
                        break;
                    }
                    // No route in the tier authenticated: each is recorded as a failure under the
                    // gate, and the whole tier is removed before the next round.
                    if (winner is null)
                    {
                        var failedKeys = tierRoutes
                            .Select(attempt => attempt.Route.RouteKey)
                            .ToHashSet(StringComparer.Ordinal);
                        await gate.WaitAsync(operationToken).ConfigureAwait(false);
                        try
                        {
                            foreach (var attempt in tierRoutes)
                                currentSelector.RecordFailure(
                                    attempt.Route.RouteKey,
                                    EffectiveTime());
                        }
                        finally { gate.Release(); }
                        scheduledRoutes.RemoveAll(attempt =>
                            failedKeys.Contains(attempt.Route.RouteKey));
                        continue;
                    }
                    // Only an authenticated winner counts toward the three-start limit, and it is
                    // removed so a failed start is not retried in this attempt.
                    ++attemptsStarted;
                    scheduledRoutes.RemoveAll(attempt =>
                        attempt.Route.RouteKey == winner.RouteKey);
                    logger.LogInformation(
                        "BRIRELIO authenticated route selected Class={Class} Recovery={Recovery}",
                        winner.FailureClass,
                        retryingCurrentRecovery);
                    try
                    {
                        // Recovery gives the start one AttemptTimeoutMs; a first connect uses the
                        // initial flow-probe budget instead.
                        var startupBudget =
                            retryingCurrentRecovery
                            ? TimeSpan.FromMilliseconds(
                                selectionPolicy.AttemptTimeoutMs)
                            : FailoverTimingPolicy
                                .InitialFlowProbeBudget;
                        startResult = await tunnel.ConnectAsync(
                            profile.PayloadJson,
                            winner.RouteKey,
                            startupBudget,
                            deadline.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (!operationToken.IsCancellationRequested)
                    {
                        connectDeadlineExpired = true;
                        break;
                    }
                    logger.LogInformation(
                        "BRIRELIO route connect result Accepted={Accepted} Diagnostic={Diagnostic}",
                        startResult.FullFlowAccepted,
                        startResult.DiagnosticCode);
                    // Rank-0 primary winners are reported as "primary" to the recovery tracker and
                    // all others as "reserve".
                    if (startResult.FullFlowAccepted)
                    {
                        winningProfile = profile;
                        winningRoutePriority =
                            winner.Role == "primary"
                            && winner.PolicyRank == 0
                            ? "primary"
                            : "reserve";
                        break;
                    }
                    // A start without accepted full flow is recorded against the winner's route,
                    // and the loop tries the rest of the schedule.
                    await gate.WaitAsync(operationToken).ConfigureAwait(false);
                    try
                    {
                        currentSelector.RecordFailure(
                            winner.RouteKey,
                            EffectiveTime());
                    }
                    finally { gate.Release(); }
                }
                if (startResult?.FullFlowAccepted == true)
                    break;
                if (connectDeadlineExpired) break;
                if (profile.IsCandidate)
                    candidateFailed = true;
            }
            // Finishing without any start result counts as route_unavailable.
            startResult ??= new TunnelStartResult(
                false,
                string.Empty,
                "route_unavailable");
            await gate.WaitAsync(operationToken).ConfigureAwait(false);
            try
            {
                if (!continuity.IsCurrent(generation)
                    || !state.DesiredConnected)
                    return Failure("operation_superseded");
                // Success requires both the tunnel's accepted flow and continuity's acceptance for
                // this generation.
                if (startResult.FullFlowAccepted
                    && continuity.FullFlowAccepted(
                        generation,
                        DateTimeOffset.UtcNow))
                {
                    // A winning candidate starts its stability timer. If the candidate failed
                    // while an older slot won, the candidate is rejected instead.
                    if (winningProfile?.IsCandidate == true)
                    {
                        state = state with
                        {
                            CandidateStableSince =
                                EffectiveTime()
                        };
                    }
                    else if (candidateFailed)
                    {
                        RejectCandidate(effectiveTime);
                    }
                    preferredRecovery.Connected(
                        winningRoutePriority ?? "primary",
                        DateTimeOffset.UtcNow);
                    state = state with
                    {
                        LastFullFlowAt = DateTimeOffset.UtcNow,
                        ActiveStableSince = EffectiveTime(),
                        RecoveryAttempt = 0,
                        RetryNotBefore = null,
                        Snapshot = state.Snapshot with
                        {
                            Safety = ClientStateMachine.Transition(
                                safetyAfterReady,
                                ConnectionEvent.TunnelReady,
                                startResult.RouteKey),
                            DiagnosticCode = null
                        }
                    };
                    SaveState();
                    return Success();
                }
                // On failure, a failed candidate is rejected before the attempt failure is
                // registered, so retries see the updated slots.
                if (candidateFailed)
                    RejectCandidate(effectiveTime);
                RegisterAttemptFailureLocked(generation, startResult.DiagnosticCode);
                return Failure(startResult.DiagnosticCode);
            }
            finally { gate.Release(); }
        }
        finally { if (gateHeld) gate.Release(); ClearActiveOperation(generation, operation); }
    }

    /// <summary>
    /// Cancels the observation probe and any previous connect before installing a new source linked
    /// to the caller's token. The replaced source is left for its own ConnectAsync to dispose.
    /// </summary>
    private CancellationTokenSource BeginActiveOperation(
        long generation,
        CancellationToken cancellationToken)
    {
        lock (operationSync)
        {
            observationProbe?.Cancel();
            activeOperation?.Cancel();
            var operation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            activeOperation = operation;
            activeOperationGeneration = generation;
            return operation;
        }
    }
    private void CancelActiveOperation()
    {
        lock (operationSync)
        {
            observationProbe?.Cancel();
            activeOperation?.Cancel();
        }
    }
    /// <summary>
    /// Clears the fields only when they still refer to this call's generation and source, and
    /// disposes the source in every case.
    /// </summary>
    private void ClearActiveOperation(
        long generation,
        CancellationTokenSource operation)
    {
        lock (operationSync)
        {
            if (activeOperationGeneration == generation
                && ReferenceEquals(activeOperation, operation))
            {
                activeOperation = null;
                activeOperationGeneration = -1;
            }
        }
        operation.Dispose();
    }
    private bool HasActiveOperation()
    {
        lock (operationSync) return activeOperation is not null;
    }
    /// <summary>
    /// Caller holds the gate. Traffic is released only when the kill switch is off. A null plan
    /// from AttemptFailed means retries are exhausted and the state becomes Failed. A plan means
    /// Recovering with the diagnostic and the plan's ExecuteAt.
    /// </summary>
    private void RegisterAttemptFailureLocked(long generation, string diagnosticCode)
    {
        lock (operationSync) observationProbe?.Cancel();
        var protectionEngaged = state.Snapshot.Subscription.KillSwitchEnabled;
        if (!protectionEngaged) tunnel.Disconnect(allow: true);
        var plan = continuity.AttemptFailed(generation, DateTimeOffset.UtcNow);
        state = plan is null
            ? state with
            {
                LastFullFlowAt = null,
                RecoveryAttempt = continuity.Snapshot.RetryAttempt,
                RetryNotBefore = null,
                Snapshot = state.Snapshot with {
                    Safety = state.Snapshot.Safety with
                    {
                        State = ConnectionState.Failed,
                        ProtectionEngaged = protectionEngaged,
                        ProtectionStateKnown = true,
                        ConnectedRoute = null,
                        MessageCode = "recovery_exhausted"
                    },
                    DiagnosticCode = "recovery_exhausted"
                }
            }
            : state with
            {
                LastFullFlowAt = null,
                RecoveryAttempt = continuity.Snapshot.RetryAttempt,
                RetryNotBefore = plan.ExecuteAt,
                Snapshot = state.Snapshot with {
                    Safety = state.Snapshot.Safety with
                    {
                        State = ConnectionState.Recovering,
                        ProtectionEngaged = protectionEngaged,
                        ProtectionStateKnown = true,
                        ConnectedRoute = null,
                        MessageCode = diagnosticCode
                    },
                    DiagnosticCode = diagnosticCode
                }
            };
        SaveState();
    }
    /// <summary>
    /// With the kill switch on, the tunnel disconnects but keeps traffic blocked, and the state
    /// machine records DisconnectRequested.
    /// </summary>
    private PipeResponse DisconnectProtected()
    {
        if (!state.Snapshot.Subscription.KillSwitchEnabled) return AllowDirect();
        continuity.Disconnect(allowDirect: false);
        tunnel.Disconnect(allow: false);
        state = state with { DesiredConnected = false, LastFullFlowAt = null, RecoveryAttempt = 0, RetryNotBefore = null, Snapshot = state.Snapshot with { Safety = ClientStateMachine.Transition(state.Snapshot.Safety, ConnectionEvent.DisconnectRequested) } };
        SaveState();
        return Success();
    }
    /// <summary>
    /// Drops the connection and restores direct traffic, whatever the kill-switch setting.
    /// </summary>
    private PipeResponse AllowDirect()
    {
        continuity.Disconnect(allowDirect: true);
        tunnel.Disconnect(allow: true);
        state = state with { DesiredConnected = false, LastFullFlowAt = null, RecoveryAttempt = 0, RetryNotBefore = null, Snapshot = state.Snapshot with { Safety = ClientStateMachine.Transition(state.Snapshot.Safety, ConnectionEvent.AllowDirectRequested) } };
        SaveState();
        return Success();
    }
    /// <summary>
    /// Ends the connection for an access reason. The transition result is then overridden so the
    /// protection flags match the kill switch, and the code is returned as a failure.
    /// </summary>
    private PipeResponse BlockAccess(ConnectionEvent accessEvent, string code)
    {
        CancelActiveOperation();
        continuity.Block();
        var protectionEngaged = state.Snapshot.Subscription.KillSwitchEnabled;
        tunnel.Disconnect(allow: !protectionEngaged);
        state = state with { DesiredConnected = false, LastFullFlowAt = null, RecoveryAttempt = 0, RetryNotBefore = null, Snapshot = state.Snapshot with { Safety = ClientStateMachine.Transition(state.Snapshot.Safety, accessEvent) with { ProtectionEngaged = protectionEngaged, ProtectionStateKnown = true }, DiagnosticCode = code } };
        SaveState();
        return Failure(code);
    }
    /// <summary>
    /// Caller holds the gate. Gives up on connecting with direct traffic restored and the state set
    /// to Failed with the given code.
    /// </summary>
    private void ReleaseFailedConnectionLocked(string diagnosticCode)
    {
        continuity.Disconnect(allowDirect: true);
        tunnel.Disconnect(allow: true);
        state = state with
        {
            DesiredConnected = false,
            LastFullFlowAt = null,
            RecoveryAttempt = 0,
            RetryNotBefore = null,
            Snapshot = state.Snapshot with {
                Safety = state.Snapshot.Safety with
                {
                    State = ConnectionState.Failed,
                    ProtectionEngaged = false,
                    ProtectionStateKnown = true,
                    ConnectedRoute = null,
                    MessageCode = diagnosticCode
                },
                DiagnosticCode = diagnosticCode
            }
        };
        SaveState();
    }
    /// <summary>
    /// Applies the kill-switch setting. Without activation everything is released to a clean
    /// Disconnected state. When not connected, turning it off releases traffic and turning it on
    /// blocks it; Error and Failed states keep their state and only change the protection flags.
    /// While connected only the setting changes.
    /// </summary>
    private PipeResponse SetKillSwitch(bool enabled)
    {
        var subscription = state.Snapshot.Subscription with { KillSwitchEnabled = enabled };
        if (!state.Snapshot.Subscription.IsActivated)
        {
            continuity.Disconnect(allowDirect: true);
            tunnel.Disconnect(allow: true);
            state = state with
            {
                DesiredConnected = false,
                LastFullFlowAt = null,
                RecoveryAttempt = 0,
                RetryNotBefore = null,
                Snapshot = state.Snapshot with
                {
                    Subscription = subscription,
                    Safety = new ClientSafetyState(
                        ConnectionState.Disconnected,
                        false,
                        null,
                        false,
                        null,
                        true)
                }
            };
        }
        else if (!enabled
            && state.Snapshot.Safety.State != ConnectionState.Connected)
        {
            continuity.Disconnect(allowDirect: true);
            tunnel.Disconnect(allow: true);
            var notFailed = state.Snapshot.Safety.State
                is not ConnectionState.Error
                and not ConnectionState.Failed;
            state = state with
            {
                DesiredConnected = false,
                LastFullFlowAt = null,
                RecoveryAttempt = 0,
                RetryNotBefore = null,
                Snapshot = state.Snapshot with
                {
                    Subscription = subscription,
                    Safety = notFailed
                        ? ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.AllowDirectRequested)
                        : state.Snapshot.Safety with
                        {
                            ProtectionEngaged = false,
                            ProtectionStateKnown = true,
                            ConnectedRoute = null,
                        }
                }
            };
        }
        else if (enabled
            && state.Snapshot.Safety.State != ConnectionState.Connected)
        {
            tunnel.EngageProtection();
            var notFailed = state.Snapshot.Safety.State
                is not ConnectionState.Error
                and not ConnectionState.Failed;
            state = state with
            {
                Snapshot = state.Snapshot with
                {
                    Subscription = subscription,
                    Safety = notFailed
                        ? ClientStateMachine.Transition(
                            state.Snapshot.Safety,
                            ConnectionEvent.DisconnectRequested)
                        : state.Snapshot.Safety with
                        {
                            ProtectionEngaged = true,
                            ProtectionStateKnown = true
                        }
                }
            };
        }
        else
        {
            state = state with { Snapshot = state.Snapshot with { Subscription = subscription } };
        }
        SaveState();
        return Success();
    }
    /// <summary>
    /// Only saved here; EnsureBootProtection and RefreshInstallationAsync read it after a reboot or
    /// activation.
    /// </summary>
    private PipeResponse SetAutoStart(bool enabled)
    {
        state = state with
        {
            Snapshot = state.Snapshot with
            {
                Subscription = state.Snapshot.Subscription with
                {
                    AutoStartEnabled = enabled
                }
            }
        };
        SaveState();
        return Success();
    }
    /// <summary>
    /// Accepts "auto" or a route listed in any stored profile slot, otherwise throws. A change
    /// while a connection is wanted drops the tunnel with traffic blocked and plans a reconnect;
    /// the connect itself is not started here.
    /// </summary>
    private PipeResponse SetRouteMode(string routeKey)
    {
        if (routeKey != "auto"
            && !new[]
            {
                state.CandidateProfileJson,
                state.CurrentProfileJson,
                state.PreviousProfileJson
            }
            .Where(profile => profile is not null)
            .Any(profile => SignedProfileContainsRoute(profile!, routeKey)))
        {
            throw new InvalidOperationException(
                "route_not_in_signed_profile");
        }
        var shouldReconnect = state.DesiredConnected
            && !string.Equals(routeKey, state.Snapshot.Subscription.RouteMode, StringComparison.Ordinal);
        if (shouldReconnect)
        {
            CancelActiveOperation();
            tunnel.Disconnect(allow: false);
        }
        var plan = shouldReconnect ? continuity.RequestConnect(DateTimeOffset.UtcNow, true) : null;
        state = state with
        {
            Snapshot = state.Snapshot with
            {
                Subscription = state.Snapshot.Subscription with { RouteMode = routeKey },
                Safety = state.Snapshot.Safety with
                {
                    State = shouldReconnect ? ConnectionState.Recovering : state.Snapshot.Safety.State,
                    ProtectionEngaged = shouldReconnect ? true : state.Snapshot.Safety.ProtectionEngaged,
                    ProtectionStateKnown = shouldReconnect ? true : state.Snapshot.Safety.ProtectionStateKnown,
                    ConnectedRoute = shouldReconnect ? null : state.Snapshot.Safety.ConnectedRoute
                }
            },
            RetryNotBefore = plan?.ExecuteAt ?? state.RetryNotBefore
        };
        SaveState();
        return Success();
    }
    /// <summary>
    /// Parses the profile and checks its "routes" array for the key. A missing property or invalid
    /// JSON throws rather than returning false.
    /// </summary>
    private static bool SignedProfileContainsRoute(
        string profileJson,
        string routeKey)
    {
        using var document = JsonDocument.Parse(profileJson);
        return document.RootElement.GetProperty("routes")
            .EnumerateArray()
            .Any(route =>
                route.GetProperty("route_key").GetString() == routeKey);
    }

    /// <summary>
    /// A pairing view is attached only while not activated and the stored pairing can still be
    /// reused.
    /// </summary>
    private PipeResponse Success(string? diagnostic = null)
        => new(
            1,
            true,
            state.Snapshot,
            null,
            diagnostic,
            diagnostics.Status,
            null,
            !state.Snapshot.Subscription.IsActivated
            && state.PendingPairing is { } pending
            && pending.CanReuse(DateTimeOffset.UtcNow)
                ? PairingView(pending.PreparationStatus)
                : null);
    /// <summary>
    /// Unsafe or overlong codes are replaced with operation_failed before reaching the client.
    /// </summary>
    private PipeResponse Failure(string code) => new(PipeProtocol.Version, false, state.Snapshot, SafeCode(code, "operation_failed"), null, diagnostics.Status);
    public void RecordWatchdogFailure() => diagnostics.Record("watchdog_failed", "error");

    public Task FlushDiagnosticsAsync(bool manual, CancellationToken cancellationToken) =>
        diagnostics.SendAsync(async (report, token) =>
            {
                var installation = state.InstallationKey
                    ?? throw new InvalidOperationException(
                        "activation_required");
                var configuration = ClientConfiguration
                    .Load(ServicePaths.Configuration);
                using var api = new ControlApiClient(
                    configuration.ControlOrigin,
                    identity);
                await api.SubmitDiagnosticsAsync(
                    installation,
                    report,
                    token).ConfigureAwait(false);
            }, manual, cancellationToken);

    /// <summary>
    /// Passes codes of 1 to 80 ASCII letters, digits, '-', ':' or '_'. For example,
    /// "profile_unavailable" passes unchanged, and "bad code!" or an empty string returns the
    /// fallback.
    /// </summary>
    internal static string SafeCode(string value, string fallback) => value.Length is > 0 and <= 80
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or ':' or '_') ? value : fallback;
    /// <summary>
    /// Copies the selector's runtime history and the recovery tracker into the record before
    /// writing, so both survive restarts. Diagnostics run after the write, and their exceptions are
    /// swallowed so they cannot fail a save.
    /// </summary>
    private void SaveState()
    {
        state = state with
        {
            RouteHistory = routeSelector?.SnapshotRuntime() ?? state.RouteHistory,
            PreferredRecovery = preferredRecovery.Snapshot
        };
        stateStore.Save(state);
        try
        {
            // The role is "none" without a connected route, and "unknown" when no recovery role
            // has been recorded.
            var preferredRole = state.Snapshot.Safety.ConnectedRoute is null
                ? "none"
                : state.PreferredRecovery?.ActiveRole ?? "unknown";
            diagnostics.Observe(state.Snapshot, preferredRole);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Probes EffectiveTime; an InvalidOperationException means no usable time, and any other
    /// exception propagates. The call also advances the in-memory clock anchor as a side effect.
    /// </summary>
    private bool OfflineTimeReady()
    {
        try { EffectiveTime(); return true; }
        catch (InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Advances the offline clock anchor from boot id, tick count and wall clock, and stores it
    /// with the highest observed time in memory only. The caller's next SaveState persists them.
    /// </summary>
    private DateTimeOffset EffectiveTime()
    {
        var bootId = BootIdentity.Read();
        var anchor = OfflineClock.Advance(state.ClockAnchor, bootId, Environment.TickCount64,
            DateTimeOffset.UtcNow, null);
        state = state with { ClockAnchor = anchor, HighestObservedTime = anchor.EffectiveTime };
        return anchor.EffectiveTime;
    }
    private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) => left >= right ? left : right;
    /// <summary>
    /// Returns the cached selector when the key matches; otherwise builds one for the key and
    /// restores the saved route history into it.
    /// </summary>
    private RouteSelector Selector(string installationKey)
    {
        if (routeSelector is null || routeSelectorInstallation != installationKey)
        {
            routeSelector = new RouteSelector(installationKey);
            if (state.RouteHistory is { } history)
                routeSelector.RestoreRuntime(history);
            routeSelectorInstallation = installationKey;
        }
        return routeSelector;
    }
    /// <summary>
    /// Lists unexpired profile slots in trial order. An expired authority profile empties the list.
    /// Normally the order is candidate, current, previous; in recovery the candidate moves last.
    /// Example at 10:30: candidate until 12:00, current until 11:00, previous expired gives
    /// [candidate, current], or [current, candidate] in recovery.
    /// </summary>
    private IReadOnlyList<ConnectionProfileSlot> ConnectionProfiles(
        DateTimeOffset effectiveTime,
        bool recoveryMode)
    {
        var profiles =
            new List<ConnectionProfileSlot>(3);
        if (state.AuthorityProfileValidUntil is { } authorityValidUntil
            && authorityValidUntil <= effectiveTime)
            return profiles;
        if (!recoveryMode
            && state.CandidateProfileJson is not null
            && state.CandidateProfileValidUntil
            is { } candidateValidUntil
            && candidateValidUntil > effectiveTime)
        {
            profiles.Add(new ConnectionProfileSlot(
                state.CandidateProfileJson,
                state.CandidateProfileSequence,
                candidateValidUntil,
                true));
        }
        if (state.CurrentProfileJson is not null
            && state.CurrentProfileValidUntil
            is { } currentValidUntil
            && currentValidUntil > effectiveTime)
        {
            profiles.Add(new ConnectionProfileSlot(
                state.CurrentProfileJson,
                state.CurrentProfileSequence,
                currentValidUntil,
                false));
        }
        if (state.PreviousProfileJson is not null
            && state.PreviousProfileValidUntil
            is { } previousValidUntil
            && previousValidUntil > effectiveTime)
        {
            profiles.Add(new ConnectionProfileSlot(
                state.PreviousProfileJson,
                state.PreviousProfileSequence,
                previousValidUntil,
                false));
        }
        if (recoveryMode
            && state.CandidateProfileJson is not null
            && state.CandidateProfileValidUntil
            is { } recoveryCandidateValidUntil
            && recoveryCandidateValidUntil > effectiveTime)
        {
            profiles.Add(new ConnectionProfileSlot(
                state.CandidateProfileJson,
                state.CandidateProfileSequence,
                recoveryCandidateValidUntil,
                true));
        }
        return profiles;
    }

    /// <summary>
    /// One profile slot offered to a connect attempt. IsCandidate marks the staged candidate, whose
    /// failure or success drives RejectCandidate or the stability timer.
    /// </summary>
    private sealed record ConnectionProfileSlot(
        string PayloadJson,
        long Sequence,
        DateTimeOffset ValidUntil,
        bool IsCandidate);
}
