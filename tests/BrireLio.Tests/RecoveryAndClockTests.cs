/*
 * Tests PreferredRouteRecovery, which decides when to fail back from the reserve route to the
 * primary, and OfflineClock, which advances time from an anchor of boot id, uptime in milliseconds
 * and a time. Recovery is driven by Connected and a series of spaced primary probes. The clock is
 * driven by Advance calls with rising or falling uptimes, other boot ids and an optional fifth
 * time argument.
 */
using BrireLio.Core;

namespace BrireLio.Tests;

public sealed class RecoveryAndClockTests
{
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void FailbackNeedsStreakDwellAndTenMinutesOfPrimaryHealth()
    {
        var recovery = new PreferredRouteRecovery();
        recovery.Connected("reserve", T0);
        // Probes at minutes 1 to 11 all succeed, and only the eleventh returns true, when the
        // primary has been healthy for ten minutes since its first good probe at minute 1.
        var results = Enumerable.Range(1, 11).Select(minute => recovery.RecordPrimaryProbe(true, T0.AddMinutes(minute))).ToArray();

        Assert.All(results[..10], Assert.False);
        Assert.True(results[10]);
        Assert.Equal(T0.AddMinutes(1), recovery.Snapshot.PrimaryHealthySince);
    }

    [Fact]
    public void ProbesInsideTheSpacingAreIgnoredAndFailuresResetTheStreak()
    {
        var recovery = new PreferredRouteRecovery();
        recovery.Connected("reserve", T0);
        recovery.RecordPrimaryProbe(true, T0.AddMinutes(1));
        // A probe half a minute after the last counted one falls inside the spacing and is not
        // counted.
        recovery.RecordPrimaryProbe(true, T0.AddMinutes(1.5));
        Assert.Equal(1, recovery.Snapshot.ConsecutivePrimarySuccesses);

        recovery.RecordPrimaryProbe(true, T0.AddMinutes(2));
        // A single failure clears both the streak and its start time.
        recovery.RecordPrimaryProbe(false, T0.AddMinutes(3));
        Assert.Equal(0, recovery.Snapshot.ConsecutivePrimarySuccesses);
        Assert.Null(recovery.Snapshot.PrimaryHealthySince);

        // A gap longer than the clean window starts a new streak.
        recovery.RecordPrimaryProbe(true, T0.AddMinutes(4));
        recovery.RecordPrimaryProbe(true, T0.AddMinutes(10));
        Assert.Equal(1, recovery.Snapshot.ConsecutivePrimarySuccesses);
        Assert.Equal(T0.AddMinutes(10), recovery.Snapshot.PrimaryHealthySince);
    }

    [Fact]
    public void ReserveReconnectKeepsDwellStartAndPrimaryClearsRecovery()
    {
        var recovery = new PreferredRouteRecovery();
        recovery.Connected("reserve", T0);
        // Reconnecting on the reserve keeps the original start of the reserve period.
        recovery.Connected("reserve", T0.AddMinutes(5));
        Assert.Equal(T0, recovery.Snapshot.ReserveSince);

        // Connecting to the primary resets all recovery state, so a good probe no longer leads to
        // fail-back; a route named neither reserve nor primary is refused.
        recovery.Connected("primary", T0.AddMinutes(6));
        Assert.False(recovery.RecordPrimaryProbe(true, T0.AddMinutes(7)));
        Assert.Equal(new PreferredRouteRecoverySnapshot(), recovery.Snapshot);
        Assert.Throws<ArgumentException>(() => recovery.Connected("other", T0));
    }

    [Fact]
    public void SameBootAdvancesByUptimeAndIgnoresAnEarlierWallClock()
    {
        var anchor = new OfflineClockAnchor("boot-1", 5000, T0);
        // Same boot: 65000 minus 5000 ms of uptime is one minute, so the result is T0 plus one
        // minute, and the wall clock three days earlier is ignored.
        var advanced = OfflineClock.Advance(anchor, "boot-1", 65000, T0.AddDays(-3));

        Assert.Equal(T0.AddMinutes(1), advanced.EffectiveTime);
        // A wall clock ahead of the uptime-based time moves the result forward to it; a fifth time
        // earlier than the result does not move it back.
        Assert.Equal(T0.AddDays(1), OfflineClock.Advance(advanced, "boot-1", 66000, T0.AddDays(1)).EffectiveTime);
        Assert.Equal(T0.AddMinutes(1), OfflineClock.Advance(advanced, "boot-1", 65000, T0, T0.AddMinutes(-30)).EffectiveTime);
    }

    [Fact]
    public void AnotherBootOrUptimeGoingBackNeedsAuthenticatedTime()
    {
        var anchor = new OfflineClockAnchor("boot-1", 5000, T0);

        // A different boot id, an uptime below the anchor's, or a missing anchor cannot be
        // advanced without the fifth time, and a blank boot id fails even with it.
        Assert.Equal("online_time_refresh_required",
            Assert.Throws<InvalidOperationException>(() => OfflineClock.Advance(anchor, "boot-2", 9000, T0.AddHours(1))).Message);
        Assert.Throws<InvalidOperationException>(() => OfflineClock.Advance(anchor, "boot-1", 4000, T0.AddHours(1)));
        Assert.Throws<InvalidOperationException>(() => OfflineClock.Advance(null, "boot-1", 4000, T0));
        Assert.Equal("trusted_time_unavailable",
            Assert.Throws<InvalidOperationException>(() => OfflineClock.Advance(anchor, " ", 9000, T0, T0)).Message);

        // With a new boot and the fifth time given, the clock re-anchors on the new boot id, its
        // uptime and that time.
        var reanchored = OfflineClock.Advance(anchor, "boot-2", 9000, T0, T0.AddHours(2));
        Assert.Equal(new OfflineClockAnchor("boot-2", 9000, T0.AddHours(2)), reanchored);
    }
}
