using BrireLio.Core;

namespace BrireLio.Tests;

/// <summary>
/// Tests ConnectionContinuity, which schedules connect attempts as plans tagged with a generation
/// and accepts results only for the current generation. RequestConnect, each retry and Attach move
/// to a newer generation, so a result still carrying an old number is ignored. The tests pass
/// generations from one call into the next and check the phase, retry, health-failure and
/// protection fields of Snapshot, all at the fixed instant T0 unless a later time is what is being
/// tested.
/// </summary>
public sealed class ContinuityTests
{
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ConnectAcceptsFullFlowAndChecksItAgainOnceStale()
    {
        // The argument is the full-flow check interval: once Connected, a check falls due 60
        // seconds after the last accepted full flow (at 60 but not at 59); before acceptance none
        // is due, even an hour later.
        var continuity = new ConnectionContinuity(TimeSpan.FromSeconds(60));
        var plan = continuity.RequestConnect(T0);

        Assert.Equal(ContinuityPhase.Connecting, continuity.Snapshot.Phase);
        Assert.Equal(T0, plan.ExecuteAt);
        Assert.False(continuity.FullFlowCheckDue(T0.AddHours(1)));
        Assert.True(continuity.FullFlowAccepted(plan.Generation, T0));
        Assert.Equal(ContinuityPhase.Connected, continuity.Snapshot.Phase);
        Assert.False(continuity.FullFlowCheckDue(T0.AddSeconds(59)));
        Assert.True(continuity.FullFlowCheckDue(T0.AddSeconds(60)));
    }

    [Fact]
    public void FailuresBackOffUnderNewGenerationsAndCapAtLastDelay()
    {
        // Each failure schedules the next attempt after the next backoff entry under a fresh,
        // higher generation; the fourth failure runs past the list and reuses its last entry,
        // giving delays of 0, 1, 5 and 5 seconds.
        var continuity = new ConnectionContinuity(retryBackoff: [TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5)]);
        var generation = continuity.RequestConnect(T0).Generation;
        var delays = new List<TimeSpan>();
        for (var i = 0; i < 4; i++)
        {
            var plan = continuity.AttemptFailed(generation, T0)!;
            Assert.True(plan.Generation > generation);
            delays.Add(plan.ExecuteAt - T0);
            generation = plan.Generation;
        }

        Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)], delays);
        Assert.Equal(ContinuityPhase.Reconnecting, continuity.Snapshot.Phase);
        // Accepting the latest generation resets the retry counter to zero.
        Assert.True(continuity.FullFlowAccepted(generation, T0));
        Assert.Equal(0, continuity.Snapshot.RetryAttempt);
    }

    [Fact]
    public void StaleGenerationsAndUnwantedConnectionsAreIgnored()
    {
        var continuity = new ConnectionContinuity();
        var old = continuity.RequestConnect(T0).Generation;
        var current = continuity.RequestConnect(T0).Generation;

        // The second RequestConnect superseded the first generation, so that generation's result
        // is refused and its failure schedules nothing.
        Assert.False(continuity.FullFlowAccepted(old, T0));
        Assert.Null(continuity.AttemptFailed(old, T0));
        Assert.False(continuity.IsCurrent(old));

        // Disconnecting makes even the current generation stale; protection stays engaged unless
        // direct traffic is allowed.
        continuity.Disconnect(allowDirect: false);
        Assert.False(continuity.FullFlowAccepted(current, T0));
        Assert.True(continuity.Snapshot.ProtectionEngaged);
        continuity.Disconnect(allowDirect: true);
        Assert.False(continuity.Snapshot.ProtectionEngaged);
    }

    [Fact]
    public void HealthFailuresCountOnlyWhileConnectedAndTripAtThreshold()
    {
        var continuity = new ConnectionContinuity(healthFailureThreshold: 3);
        var generation = continuity.RequestConnect(T0).Generation;
        // Rejections before a connection is accepted are not counted.
        Assert.False(continuity.FullFlowRejected(generation));
        Assert.Equal(0, continuity.Snapshot.ConsecutiveHealthFailures);

        continuity.FullFlowAccepted(generation, T0);
        // With a threshold of 3, the third consecutive rejection returns true, and a later
        // acceptance resets the count.
        Assert.False(continuity.FullFlowRejected(generation));
        Assert.False(continuity.FullFlowRejected(generation));
        Assert.True(continuity.FullFlowRejected(generation));
        continuity.FullFlowAccepted(generation, T0);
        Assert.Equal(0, continuity.Snapshot.ConsecutiveHealthFailures);
    }

    [Fact]
    public void BlockHoldsProtectionAndStopsEveryPlanUntilANewConnect()
    {
        var continuity = new ConnectionContinuity();
        var generation = continuity.RequestConnect(T0).Generation;
        continuity.Block();
        var blocked = continuity.Snapshot;

        // After Block, neither a failure nor a success of the blocked generation changes anything,
        // and Attach leaves the snapshot as it was; protection stays on while the wish to be
        // connected is cleared.
        Assert.Null(continuity.AttemptFailed(blocked.Generation, T0));
        Assert.False(continuity.FullFlowAccepted(blocked.Generation, T0));
        continuity.Attach("route-a");
        Assert.Equal(blocked, continuity.Snapshot);
        Assert.True(blocked.ProtectionEngaged);
        Assert.False(blocked.DesiredConnected);
        // Only a new RequestConnect leaves the block, and it does so with a newer generation whose
        // result is accepted.
        Assert.True(continuity.FullFlowAccepted(continuity.RequestConnect(T0).Generation, T0));
        Assert.True(generation < continuity.Snapshot.Generation);
    }

    [Fact]
    public void AttachAdoptsARunningTunnelButKeepsALiveConnection()
    {
        var continuity = new ConnectionContinuity();
        var generation = continuity.RequestConnect(T0, reconnecting: true).Generation;
        // Attach during a reconnect adopts the running tunnel as Connected under a new generation,
        // with nothing scheduled and a full-flow time set, so the reconnect plan's generation is
        // no longer current.
        continuity.Attach("route-a");
        var adopted = continuity.Snapshot;

        Assert.Equal(ContinuityPhase.Connected, adopted.Phase);
        Assert.True(adopted.DesiredConnected && adopted.ProtectionEngaged);
        Assert.NotNull(adopted.LastFullFlowAt);
        Assert.Null(adopted.ExecuteAt);
        Assert.False(continuity.IsCurrent(generation));

        continuity.FullFlowRejected(adopted.Generation);
        // Attaching again to a live connection changes nothing, not even the health-failure count,
        // so with the default threshold the second rejection trips.
        continuity.Attach("route-a");
        Assert.Equal(adopted with { ConsecutiveHealthFailures = 1 }, continuity.Snapshot);
        Assert.True(continuity.FullFlowRejected(adopted.Generation));
    }

    [Fact]
    public void CandidatePromotionKeepsCurrentUnlessCandidateIsTheAuthority()
    {
        // True keeps the current value and false takes the candidate.
        Assert.Equal("current", ConnectionContinuity.CandidatePromotion(true, "current", "candidate"));
        Assert.Equal("candidate", ConnectionContinuity.CandidatePromotion(false, "current", "candidate"));
    }
}
