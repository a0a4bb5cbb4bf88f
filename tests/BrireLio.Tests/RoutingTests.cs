/*
 * Checks the route-selection rules through their expected outputs. It covers which routes a
 * country fallback offers, when a probe summary counts as healthy, and how RouteSelector orders
 * and staggers a schedule and keeps per-route failure state. It also covers how RouteRace picks a
 * winner among timed attempts. Each schedule is computed against the fixed instant Now, so
 * cooldown and validity checks depend only on the offsets a test adds to it.
 */
using BrireLio.Core;

namespace BrireLio.Tests;

public class RoutingTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Country defaults to empty and role to primary, and every route shares one class, so only
    /// key, role and country differ between the test routes.
    /// </summary>
    private static RouteCandidate Route(string key, string country = "", string role = "primary") =>
        new(key, "class-a", Role: role, CountryCode: country);

    private static string[] Keys(IEnumerable<ScheduledRoute> schedule) => [.. schedule.Select(attempt => attempt.Route.RouteKey)];

    [Fact]
    public void CountryFallbackOffersOnlyTheSelectedCountry()
    {
        RouteCandidate[] routes = [Route("fi-1", "fi"), Route("de-1", "DE"), Route("res", role: "reserve"),
            Route("route-public-primary"), Route("plain")];
        // Choosing fi-1 brings back fi-1 plus res and route-public-primary, which carry no
        // country, in input order; de-1 with code DE and plain stay out.
        Assert.Equal(["fi-1", "res", "route-public-primary"], CountryRouteFallback.Select("fi-1", routes).Select(route => route.RouteKey));
        // A route without a country yields only itself.
        Assert.Equal(["plain"], CountryRouteFallback.Select("plain", routes).Select(route => route.RouteKey));
        // An unknown key and a null key both give an empty result rather than an exception.
        Assert.Empty(CountryRouteFallback.Select("missing", routes));
        Assert.Empty(CountryRouteFallback.Select(null, routes));
    }

    [Fact]
    public void ProbeSummaryNeedsTwoPassesWithinThreeAttempts()
    {
        // Read with the first argument as attempts and the second as passes, as the test name puts
        // it: 2 of 2 is healthy, 1 pass in 3 is not, 4 attempts exceed three, and 2 passes in 1
        // attempt cannot happen, so both of the last two throw.
        Assert.True(new RouteProbeSummary(2, 2).Healthy);
        Assert.False(new RouteProbeSummary(3, 1).Healthy);
        Assert.Throws<ArgumentOutOfRangeException>(() => new RouteProbeSummary(4, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RouteProbeSummary(1, 2));
    }

    [Fact]
    public void ScheduleOrdersEligibleRoutesAndStaggersEachTier()
    {
        RouteCandidate[] routes =
        [
            new("rank1", "c", PolicyRank: 1), new("degraded", "c", Health: "degraded"),
            new("slow", "c", LatencyMs: 2000), new("reserve", "c", Role: "reserve", LatencyMs: 1),
            new("expired", "c", ManualPriority: 0, RouteValidUntil: Now), new("fast", "c", LatencyMs: 100),
            new("band", "c", CapacityBand: 0, LatencyMs: 2000), new("manual", "c", ManualPriority: 50, RouteValidUntil: Now.AddSeconds(1)),
        ];
        var schedule = new RouteSelector("inst-1").Schedule(routes, Now, recovery: false);
        // manual leads through ManualPriority 50 while valid one second past Now, band beats fast
        // on CapacityBand 0 despite 2000 ms, fast (100 ms) precedes slow (2000 ms), reserve
        // follows the primaries despite 1 ms, and expired, valid only until Now itself, is
        // dropped.
        Assert.Equal(["manual", "band", "fast", "slow", "reserve", "rank1", "degraded"], Keys(schedule));
        // Offsets step 250 ms within the rank-0 tier and restart at 0 for rank1; degraded keeps
        // rank 0 though listed after rank1, so it takes the sixth slot: 5 × 250 = 1250.
        Assert.Equal([0, 250, 500, 750, 1000, 0, 1250], schedule.Select(attempt => attempt.StartAfterMs));
        // FirstPolicyTier returns every rank-0 entry, degraded included, and skips rank1 even
        // though it sits between them.
        Assert.Equal(["manual", "band", "fast", "slow", "reserve", "degraded"], Keys(RouteSelector.FirstPolicyTier(schedule)));
        // With rank 0 filtered out, the only remaining rank forms the first tier.
        Assert.Equal(["rank1"], Keys(RouteSelector.FirstPolicyTier(schedule.Where(attempt => attempt.Route.PolicyRank > 0))));
    }

    [Fact]
    public void EqualRoutesAreOrderedStablyPerInstallation()
    {
        RouteCandidate[] routes = [Route("x"), Route("y")];
        // Twenty installation IDs each choose between two otherwise equal routes; both keys
        // appearing shows the tie is broken per installation.
        var orders = Enumerable.Range(0, 20).Select(index => Keys(new RouteSelector($"inst-{index}").Schedule(routes, Now, false))[0]).ToArray();
        Assert.Contains("x", orders);
        Assert.Contains("y", orders);
        // Reversing the input leaves inst-3's choice unchanged, so the tie-break does not follow
        // input order.
        Assert.Equal(orders[3], Keys(new RouteSelector("inst-3").Schedule(routes.Reverse(), Now, false))[0]);
    }

    [Fact]
    public void FailuresGrowABoundedCooldown()
    {
        var selector = new RouteSelector("inst-1");
        RouteCandidate[] routes = [Route("a")];
        selector.RecordFailure("a", Now);
        // The first failure cools the route for 15 s: it is absent at +14 s and back at +15 s, so
        // the end is inclusive.
        Assert.Empty(selector.Schedule(routes, Now.AddSeconds(14), false));
        Assert.Single(selector.Schedule(routes, Now.AddSeconds(15), false));
        // A second failure at +20 s doubles the cooldown to 30 s, ending at +50 s.
        selector.RecordFailure("a", Now.AddSeconds(20));
        Assert.Empty(selector.Schedule(routes, Now.AddSeconds(49), false));
        Assert.Single(selector.Schedule(routes, Now.AddSeconds(50), false));
        // Twenty more failures would reach 15 × 2^21 s if doubling went on; the snapshot shows it
        // held at ten minutes after the failure time.
        for (var failure = 0; failure < 20; failure++) selector.RecordFailure("a", Now);
        Assert.Equal(Now.AddMinutes(10), selector.SnapshotRuntime()["a"].CooldownUntil);
    }

    [Fact]
    public void CooledDownRoutesAreTriedOnlyInRecoveryWhenNothingElseRemains()
    {
        var selector = new RouteSelector("inst-1");
        selector.RecordFailure("a", Now);
        Assert.Empty(selector.Schedule([Route("a")], Now, recovery: false));
        // A cooling route returns only in recovery and only when nothing else is eligible; with b
        // available, a stays out.
        Assert.Equal(["a"], Keys(selector.Schedule([Route("a")], Now, recovery: true)));
        Assert.Equal(["b"], Keys(selector.Schedule([Route("a"), Route("b")], Now, recovery: true)));
        // A manual choice stays visible, behind the routes that are not cooling down.
        Assert.Equal(["b", "a"], selector.OrderedForManualSelection([Route("a"), Route("b")], Now).Select(route => route.RouteKey));
    }

    [Fact]
    public void StableSuccessClearsHistoryOnlyAfterTheStablePeriod()
    {
        var selector = new RouteSelector("inst-1");
        selector.RecordFailure("a", Now);
        // At +40 s the single failure remains, but at +45 s it clears, which fits a 30 s stable
        // period counted from the end of the 15 s cooldown: 15 + 30 = 45.
        selector.RecordStableSuccess("a", Now.AddSeconds(40), 30);
        Assert.Equal(1, selector.SnapshotRuntime()["a"].ConsecutiveFailures);
        selector.RecordStableSuccess("a", Now.AddSeconds(45), 30);
        var entry = selector.SnapshotRuntime()["a"];
        // Clearing resets the count, drops the cooldown and records the success time.
        Assert.Equal((0, null, Now.AddSeconds(45)), (entry.ConsecutiveFailures, entry.CooldownUntil, entry.LastSuccessAt));
    }

    [Fact]
    public void RuntimeIsRestoredAndPrunedToKnownRoutes()
    {
        var selector = new RouteSelector("inst-1");
        selector.RecordFailure("a", Now);
        selector.RecordFailure("gone", Now);
        // gone is dropped, and b had no entry, so a is the only runtime state kept.
        selector.RetainOnly(["a", "b"]);
        var restored = new RouteSelector("inst-1");
        restored.RestoreRuntime(selector.SnapshotRuntime());
        Assert.Equal(["a"], restored.SnapshotRuntime().Keys);
        // The restored cooldown on a still applies, so only b is scheduled.
        Assert.Equal(["b"], Keys(restored.Schedule([Route("a"), Route("b")], Now, false)));
    }

    [Fact]
    public async Task RaceReturnsTheFirstAuthenticatedRouteAndCancelsTheRest()
    {
        var slowCancelled = false;
        var lateStarted = false;
        // slow starts at once and waits ten seconds, fast starts at 50 ms and passes at once, and
        // late is due only after 10 s.
        ScheduledRoute[] tier = [new(Route("slow"), 0), new(Route("fast"), 50), new(Route("late"), 10_000)];
        var winner = await RouteRace.FirstAuthenticatedAsync(tier, async (route, token) =>
        {
            if (route.RouteKey == "late") lateStarted = true;
            if (route.RouteKey != "slow") return true;
            try { await Task.Delay(10_000, token); }
            catch (OperationCanceledException) { slowCancelled = true; throw; }
            return true;
        }, TimeSpan.FromSeconds(20), CancellationToken.None);
        // fast wins, slow's pending delay is cancelled, and late never starts because the race
        // ends first.
        Assert.Equal("fast", winner?.RouteKey);
        Assert.True(slowCancelled);
        Assert.False(lateStarted);
    }

    [Fact]
    public async Task RaceReturnsNullWhenEveryRouteFailsOrTimeRunsOut()
    {
        ScheduledRoute[] tier = [new(Route("a"), 0), new(Route("b"), 10)];
        // If every check returns false, the race yields null.
        Assert.Null(await RouteRace.FirstAuthenticatedAsync(tier, (_, _) => Task.FromResult(false), TimeSpan.FromSeconds(5), CancellationToken.None));
        // If every check throws, the exception does not escape and the race still yields null.
        Assert.Null(await RouteRace.FirstAuthenticatedAsync(tier, (_, _) => throw new IOException(), TimeSpan.FromSeconds(5), CancellationToken.None));
        // Checks that never finish are cut off by the 100 ms limit and also yield null.
        Assert.Null(await RouteRace.FirstAuthenticatedAsync(tier, async (_, token) =>
        {
            await Task.Delay(Timeout.Infinite, token);
            return true;
        }, TimeSpan.FromMilliseconds(100), CancellationToken.None));
        // A caller token that is already cancelled behaves differently: it surfaces as
        // OperationCanceledException instead of null.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RouteRace.FirstAuthenticatedAsync(tier,
            (_, _) => Task.FromResult(true), TimeSpan.FromSeconds(5), new CancellationToken(true)));
    }
}
