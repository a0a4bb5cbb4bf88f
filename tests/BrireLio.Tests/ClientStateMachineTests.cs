/*
 * Checks the pure transition functions of ClientStateMachine and the event journal kept by
 * DiagnosticJournal, comparing results by value against fixed records. Each transition takes a
 * ClientSafetyState and an event and returns a new state, so a test feeds one call's result into
 * the next to walk a path such as idle, connecting, live and then revoked. The journal tests call
 * Enable, Record, Observe, Pending, Acknowledge, Save and Restore in sequence and read back what a
 * report would carry.
 */
using BrireLio.Core;

namespace BrireLio.Tests;

public sealed class ClientStateMachineTests
{
    /// <summary>
    /// Idle and Live are positional records holding state, protection engaged, route, revoked
    /// latch, message code and a trailing flag that every expected state here keeps true; the
    /// expected values are built from these two with `with`, so a change to the field order breaks
    /// every test at once.
    /// </summary>
    private static readonly ClientSafetyState Idle = new(ConnectionState.Disconnected, false, null, false, null, true);
    private static readonly ClientSafetyState Live = new(ConnectionState.Connected, true, "route-a", false, null, true);

    [Fact]
    public void ConnectPathEngagesProtectionAndRecordsTheRoute()
    {
        // ProfileReady clears the stale "old" code and engages protection before any route exists;
        // TunnelReady then adds the route and yields exactly Live.
        var connecting = ClientStateMachine.Transition(Idle with { MessageCode = "old" }, ConnectionEvent.ProfileReady);
        Assert.Equal(new ClientSafetyState(ConnectionState.Connecting, true, null, false, null, true), connecting);
        Assert.Equal(Live, ClientStateMachine.Transition(connecting, ConnectionEvent.TunnelReady, "route-a"));
    }

    [Fact]
    public void OnlyAllowDirectReleasesProtectionOnDisconnect()
    {
        // A plain disconnect returns to idle but leaves protection engaged; only
        // AllowDirectRequested gives the fully released Idle.
        Assert.Equal(Idle with { ProtectionEngaged = true }, ClientStateMachine.Transition(Live, ConnectionEvent.DisconnectRequested));
        Assert.Equal(Idle, ClientStateMachine.Transition(Live, ConnectionEvent.AllowDirectRequested));
    }

    [Theory]
    [InlineData(ConnectionEvent.ProfileExpired, ConnectionState.Blocked, "profile_expired")]
    [InlineData(ConnectionEvent.EntitlementExpired, ConnectionState.Blocked, "entitlement_expired")]
    [InlineData(ConnectionEvent.RecoveryExhausted, ConnectionState.Failed, "recovery_exhausted")]
    public void AccessEndingEventsBlockWithProtection(ConnectionEvent accessEvent, ConnectionState expected, string code)
    {
        // From Live, each of these events drops the route, keeps protection engaged and sets its
        // own message code; only recovery exhaustion ends in Failed rather than Blocked.
        Assert.Equal(new ClientSafetyState(expected, true, null, false, code, true), ClientStateMachine.Transition(Live, accessEvent));
    }

    [Fact]
    public void RoutesChangedDegradesALiveTunnelAndBlocksOtherwise()
    {
        var degraded = ClientStateMachine.Transition(Live, ConnectionEvent.RoutesChanged);
        // With a live route, RoutesChanged only marks the state Degraded and keeps the route;
        // without a route it blocks and engages protection.
        Assert.Equal(Live with { State = ConnectionState.Degraded, MessageCode = "routes_changed" }, degraded);
        Assert.Equal(new ClientSafetyState(ConnectionState.Blocked, true, null, false, "routes_changed", true),
            ClientStateMachine.Transition(Idle, ConnectionEvent.RoutesChanged));
    }

    [Fact]
    public void RevocationLatchesUntilATrustedProfileOrNewPairing()
    {
        var revoked = ClientStateMachine.Transition(Live, ConnectionEvent.AccessRevoked);
        Assert.Equal(new ClientSafetyState(ConnectionState.Error, true, null, true, "installation_revoked", true), revoked);
        // The latch survives a disconnect, so a revoked installation does not leave Error state
        // just by disconnecting.
        Assert.True(ClientStateMachine.Transition(revoked, ConnectionEvent.DisconnectRequested).RevokedLatched);

        // A verified trusted profile clears the latch but leaves protection engaged; on a state
        // that was never revoked it changes nothing.
        Assert.Equal(Idle with { ProtectionEngaged = true }, ClientStateMachine.Transition(revoked, ConnectionEvent.TrustedProfileVerified));
        Assert.Equal(Live, ClientStateMachine.Transition(Live, ConnectionEvent.TrustedProfileVerified));
        // PairActivation on a revoked state clears the latch in both calls, and the flags decide
        // protection: false, false keeps it engaged and true, true releases it; on Live it returns
        // the state unchanged.
        Assert.Equal(Idle with { ProtectionEngaged = true }, ClientStateMachine.PairActivation(revoked, false, false));
        Assert.Equal(Idle, ClientStateMachine.PairActivation(revoked, true, true));
        Assert.Equal(Live, ClientStateMachine.PairActivation(Live, true, false));
    }

    [Fact]
    public void ServiceStopKeepsTheBlockOnlyWhenTheKillSwitchCanHoldIt()
    {
        // The kill switch can hold a block only when the installation is activated and the switch
        // is enabled; either one alone is not enough.
        Assert.True(ClientStateMachine.KillSwitchCanProtect(new SubscriptionSummary(IsActivated: true, KillSwitchEnabled: true)));
        Assert.False(ClientStateMachine.KillSwitchCanProtect(new SubscriptionSummary(KillSwitchEnabled: true)));
        Assert.False(ClientStateMachine.KillSwitchCanProtect(new SubscriptionSummary(IsActivated: true)));
        // On service stop, protection is kept when a connection was wanted or protection was
        // already engaged; an idle, unwanted, unprotected state gives false.
        Assert.True(ClientStateMachine.ProtectOnServiceStop(Idle, desiredConnected: true));
        Assert.True(ClientStateMachine.ProtectOnServiceStop(Idle with { ProtectionEngaged = true }, false));
        Assert.False(ClientStateMachine.ProtectOnServiceStop(Idle, false));
    }
}

/// <summary>
/// Treats the journal as a state machine: it ignores everything until Enable, then appends
/// sequenced events, hands out one pending report at a time and drops only what an acknowledged
/// report covered.
/// </summary>
public sealed class DiagnosticJournalTests
{
    private static ClientSnapshot Snapshot(ConnectionState state) =>
        ClientSnapshot.Initial with { Safety = ClientSnapshot.Initial.Safety with { State = state } };

    [Fact]
    public void RecordsOnlyWhileActiveAndObservesChangesOnly()
    {
        var journal = new DiagnosticJournal();
        // Before Enable nothing is recorded, and Snapshot gives null even with its third argument
        // true.
        journal.Record("ui", "ignored", "unknown");
        Assert.Null(journal.Snapshot("1.0", "10", true));

        journal.Enable(true);
        journal.Record("ui", "opened", "unknown");
        // Observe appends an event only when the observation differs from the previous one: the
        // repeated Connected/primary call adds nothing and the switch to reserve adds one, so the
        // three events carry seq 1, 2, 3 and the context shows the latest network and route.
        journal.Observe(Snapshot(ConnectionState.Connected), "primary", "wifi");
        journal.Observe(Snapshot(ConnectionState.Connected), "primary", "wifi");
        journal.Observe(Snapshot(ConnectionState.Connected), "reserve", "wifi");
        var report = journal.Snapshot("1.0", "10", false)!;

        Assert.Equal(["opened", "none", "none"], report.Events.Select(e => e.Code));
        Assert.Equal([1, 2, 3], report.Events.Select(e => e.Seq));
        Assert.Equal(new DiagnosticContext("wifi", "reserve", 0, "unknown"), report.Context);
        // Status echoes the text passed in and counts the three events not yet acknowledged.
        Assert.Equal(new DiagnosticStatus(true, true, "waiting", 3), journal.Status("waiting"));
        // After 120 more taps the report holds 100 events, so the journal keeps at most 100.
        for (var i = 0; i < 120; i++) journal.Record("ui", "tap", "unknown");
        Assert.Equal(100, journal.Snapshot("1.0", "10", false)!.Events.Length);
    }

    [Fact]
    public void PendingKeepsItsIdUntilAcknowledgedAndKeepsLaterEvents()
    {
        var journal = new DiagnosticJournal();
        journal.Enable(true);
        Assert.Null(journal.Pending("1.0", "10", false));
        // With nothing recorded, Pending gives null unless its third argument is true, which
        // forces an empty report.
        Assert.Empty(journal.Pending("1.0", "10", true)!.Events);

        journal.Record("ui", "a", "unknown");
        var pending = journal.Pending("1.0", "10", false)!;
        // Asking again before acknowledgement returns the same report id.
        Assert.Equal(pending.ReportId, journal.Pending("1.0", "10", false)!.ReportId);
        journal.Record("ui", "b", "unknown");
        // Acknowledging removes only what that report covered: "b", recorded after the report was
        // taken, stays pending.
        journal.Acknowledge(pending.ReportId);
        Assert.Equal(1, journal.Status("x").PendingEvents);

        var next = journal.Pending("1.0", "10", false)!;
        // Once the first report is acknowledged, the next Pending gets a new id covering the
        // events that remain.
        Assert.NotEqual(pending.ReportId, next.ReportId);
        journal.Record("ui", "c", "unknown");
        journal.Acknowledge(next.ReportId);
        Assert.Equal(["c"], journal.Snapshot("1.0", "10", false)!.Events.Select(e => e.Code));
    }

    [Fact]
    public void SaveRestoreRoundTripsAndDisabledKeepsNothing()
    {
        var journal = new DiagnosticJournal();
        journal.Enable(true);
        journal.Record("error", "watchdog_failed", "unknown");
        var pending = journal.Pending("1.0", "10", false)!;
        var restored = new DiagnosticJournal();
        // Restore rebuilds the journal from Save's output, including the automatic flag and the
        // outstanding pending report, since acknowledging the old id on the restored copy clears
        // its event.
        restored.Restore(journal.Save()!);

        Assert.Equal(journal.Save(), restored.Save());
        Assert.True(restored.Automatic);
        restored.Acknowledge(pending.ReportId);
        Assert.Equal(0, restored.Status("x").PendingEvents);
        // Disable drops everything, after which Save gives null and the journal reports itself
        // inactive.
        restored.Disable();
        Assert.Null(restored.Save());
        Assert.False(restored.Active);
    }
}
