namespace BrireLio.Core;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Degraded,
    Recovering,
    Blocked,
    Failed,
    Error
}

public enum ConnectionEvent
{
    ProfileReady,
    TunnelReady,
    DisconnectRequested,
    AllowDirectRequested,
    ProfileExpired,
    EntitlementExpired,
    RecoveryExhausted,
    RoutesChanged,
    TrustedProfileVerified,
    AccessRevoked
}

/// <summary>
/// ProtectionEngaged says traffic outside the tunnel is blocked; ProtectionStateKnown is false until
/// the service has enforced it. RevokedLatched survives restarts until a trusted profile is verified.
/// </summary>
public sealed record ClientSafetyState(
    ConnectionState State,
    bool ProtectionEngaged,
    string? ConnectedRoute,
    bool RevokedLatched,
    string? MessageCode,
    bool ProtectionStateKnown);

public sealed record ClientSnapshot(
    SubscriptionSummary Subscription,
    ClientSafetyState Safety,
    string? DiagnosticCode = null)
{
    /// <summary>A fresh install: not activated, disconnected, protection not yet enforced.</summary>
    public static ClientSnapshot Initial { get; } = new(
        new SubscriptionSummary(),
        new ClientSafetyState(ConnectionState.Disconnected, false, null, false, null, false));
}

public static class ClientStateMachine
{
    /// <summary>
    /// Every event except TrustedProfileVerified and RoutesChanged on a live tunnel leaves no route
    /// behind; only AllowDirectRequested releases protection, and only a verified trusted profile
    /// clears a revocation.
    /// </summary>
    public static ClientSafetyState Transition(ClientSafetyState safety, ConnectionEvent e, string? connectedRoute = null) => e switch
    {
        ConnectionEvent.ProfileReady => Protected(safety, ConnectionState.Connecting, null),
        ConnectionEvent.TunnelReady => Protected(safety, ConnectionState.Connected, null) with { ConnectedRoute = connectedRoute },
        ConnectionEvent.DisconnectRequested => Protected(safety, ConnectionState.Disconnected, null),
        ConnectionEvent.AllowDirectRequested => Protected(safety, ConnectionState.Disconnected, null) with { ProtectionEngaged = false },
        ConnectionEvent.ProfileExpired => Protected(safety, ConnectionState.Blocked, "profile_expired"),
        ConnectionEvent.EntitlementExpired => Protected(safety, ConnectionState.Blocked, "entitlement_expired"),
        ConnectionEvent.RecoveryExhausted => Protected(safety, ConnectionState.Failed, "recovery_exhausted"),
        // A live tunnel keeps running on a route set that changed under it; otherwise nothing can
        // be connected and the device stays blocked.
        ConnectionEvent.RoutesChanged => safety.State is ConnectionState.Connected or ConnectionState.Degraded
            ? safety with { State = ConnectionState.Degraded, MessageCode = "routes_changed" }
            : Protected(safety, ConnectionState.Blocked, "routes_changed"),
        ConnectionEvent.TrustedProfileVerified => safety.RevokedLatched || safety.State == ConnectionState.Error
            ? safety with { State = ConnectionState.Disconnected, ConnectedRoute = null, RevokedLatched = false, MessageCode = null }
            : safety,
        ConnectionEvent.AccessRevoked => Protected(safety, ConnectionState.Error, "installation_revoked") with { RevokedLatched = true },
        _ => throw new ArgumentOutOfRangeException(nameof(e))
    };

    /// <summary>
    /// An installation that was already active and is only refreshed keeps its session. A new pairing,
    /// or an installation being stored, starts disconnected and unrevoked; storing it releases the
    /// tunnel, so protection is off.
    /// </summary>
    public static ClientSafetyState PairActivation(ClientSafetyState safety, bool wasActivated, bool persistInstallation) =>
        wasActivated && !persistInstallation
            ? Transition(safety, ConnectionEvent.TrustedProfileVerified)
            : new(ConnectionState.Disconnected, !persistInstallation && safety.ProtectionEngaged, null, false, null, true);

    /// <summary>The kill switch can only hold traffic for an activated installation that has it on.</summary>
    public static bool KillSwitchCanProtect(SubscriptionSummary subscription) =>
        subscription.IsActivated && subscription.KillSwitchEnabled;

    /// <summary>The block outlives the service when a connection is wanted or protection is engaged.</summary>
    public static bool ProtectOnServiceStop(ClientSafetyState safety, bool desiredConnected) =>
        desiredConnected || safety.ProtectionEngaged;

    private static ClientSafetyState Protected(ClientSafetyState safety, ConnectionState state, string? messageCode) =>
        safety with { State = state, ProtectionEngaged = true, ProtectionStateKnown = true, ConnectedRoute = null, MessageCode = messageCode };
}
