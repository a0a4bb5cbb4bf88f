using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrireLio.Core;

/// <summary>
/// Timeouts and the start stagger of routes within one policy tier, read from the profile's
/// optional "selection" object and clamped to fixed bounds.
/// </summary>
public sealed record ClientSelectionPolicy(int OverallTimeoutMs, int AttemptTimeoutMs, int StaggerMs)
{
    public static ClientSelectionPolicy Default { get; } = new(20_000, 5_000, 250);

    /// <summary>
    /// A missing or non-integer field keeps its default; the attempt timeout never exceeds the
    /// overall one.
    /// </summary>
    public static ClientSelectionPolicy Parse(string profileJson)
    {
        using var document = JsonDocument.Parse(profileJson, new JsonDocumentOptions { MaxDepth = 32 });
        if (!document.RootElement.TryGetProperty("selection", out var selection)
            || selection.ValueKind != JsonValueKind.Object)
            return Default;
        var overall = Read(selection, "overall_timeout_ms", Default.OverallTimeoutMs, 5_000, 60_000);
        return new(overall,
            Read(selection, "attempt_timeout_ms", Default.AttemptTimeoutMs, 1_000, overall),
            Read(selection, "stagger_ms", Default.StaggerMs, 0, 2_000));
    }

    private static int Read(JsonElement selection, string name, int fallback, int minimum, int maximum) =>
        selection.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number)
            ? Math.Clamp(number, minimum, maximum)
            : Math.Min(fallback, maximum);
}

/// <summary>
/// Orders routes deterministically per installation and keeps each route's failure cooldown.
/// </summary>
public sealed class RouteSelector(string installationKey)
{
    private static readonly TimeSpan BaseCooldown = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaximumCooldown = TimeSpan.FromMinutes(10);
    private readonly object sync = new();
    private readonly Dictionary<string, RouteRuntime> runtime = new(StringComparer.Ordinal);

    public ClientSelectionPolicy Policy { get; set; } = ClientSelectionPolicy.Default;

    /// <summary>
    /// Eligible routes out of cooldown, each started Policy.StaggerMs after the one before it in
    /// its policy tier. In recovery, routes in cooldown are scheduled when no other route remains.
    /// </summary>
    public IReadOnlyList<ScheduledRoute> Schedule(IEnumerable<RouteCandidate> candidates, DateTimeOffset now, bool recovery)
    {
        lock (sync)
        {
            var ordered = Ordered(candidates, now);
            var ready = ordered.Where(route => !CoolingDown(route.RouteKey, now)).ToArray();
            if (ready.Length == 0 && recovery) ready = ordered;
            var positions = new Dictionary<int, int>();
            return [.. ready.Select(route =>
            {
                var position = positions.GetValueOrDefault(route.PolicyRank);
                positions[route.PolicyRank] = position + 1;
                return new ScheduledRoute(route, position * Policy.StaggerMs);
            })];
        }
    }

    /// <summary>Every eligible route, those in cooldown last, so a manual choice is never hidden.</summary>
    public IReadOnlyList<RouteCandidate> OrderedForManualSelection(IEnumerable<RouteCandidate> candidates, DateTimeOffset now)
    {
        lock (sync) return Ordered(candidates, now);
    }

    /// <summary>
    /// Consecutive failures double the cooldown from 15 seconds up to 10 minutes.
    /// </summary>
    public void RecordFailure(string routeKey, DateTimeOffset now)
    {
        lock (sync)
        {
            var entry = Entry(routeKey);
            entry.ConsecutiveFailures++;
            var cooldown = BaseCooldown * (1 << Math.Min(entry.ConsecutiveFailures - 1, 10));
            entry.CooldownUntil = now + (cooldown < MaximumCooldown ? cooldown : MaximumCooldown);
        }
    }

    /// <summary>
    /// Clears the route's failure history once it has run stableSeconds past the end of its last
    /// cooldown; an earlier report only records the success.
    /// </summary>
    public void RecordStableSuccess(string routeKey, DateTimeOffset now, int stableSeconds)
    {
        lock (sync)
        {
            var entry = Entry(routeKey);
            entry.LastSuccessAt = now;
            if (entry.CooldownUntil is { } until && now < until.AddSeconds(stableSeconds)) return;
            entry.ConsecutiveFailures = 0;
            entry.CooldownUntil = null;
        }
    }

    public void RetainOnly(IEnumerable<string> routeKeys)
    {
        var keep = routeKeys.ToHashSet(StringComparer.Ordinal);
        lock (sync)
            foreach (var key in runtime.Keys.Where(key => !keep.Contains(key)).ToArray())
                runtime.Remove(key);
    }

    public IReadOnlyDictionary<string, RouteRuntime> SnapshotRuntime()
    {
        lock (sync) return runtime.ToDictionary(pair => pair.Key, pair => Copy(pair.Value), StringComparer.Ordinal);
    }

    public void RestoreRuntime(IReadOnlyDictionary<string, RouteRuntime> history)
    {
        lock (sync)
        {
            runtime.Clear();
            foreach (var (key, value) in history) runtime[key] = Copy(value);
        }
    }

    /// <summary>The routes sharing the lowest PolicyRank, in their given order.</summary>
    public static IReadOnlyList<ScheduledRoute> FirstPolicyTier(IEnumerable<ScheduledRoute> scheduledRoutes)
    {
        var routes = scheduledRoutes.ToArray();
        if (routes.Length == 0) return [];
        var best = routes.Min(attempt => attempt.Route.PolicyRank);
        return [.. routes.Where(attempt => attempt.Route.PolicyRank == best)];
    }

    /// <summary>
    /// Called only while sync is held. Healthy first, then policy rank, primary before reserve,
    /// manual priority, capacity band, latency and a per-installation hash, so installations
    /// with equal routes spread across them.
    /// </summary>
    private RouteCandidate[] Ordered(IEnumerable<RouteCandidate> candidates, DateTimeOffset now) =>
        [.. candidates.Where(route => route.EligibleAt(now))
            .OrderBy(route => CoolingDown(route.RouteKey, now))
            .ThenBy(route => route.Health != "healthy")
            .ThenBy(route => route.PolicyRank)
            .ThenBy(route => route.Role != "primary")
            .ThenBy(route => route.ManualPriority)
            .ThenBy(route => route.CapacityBand)
            .ThenBy(route => route.LatencyMs)
            .ThenBy(route => BinaryPrimitives.ReadUInt64BigEndian(
                SHA256.HashData(Encoding.UTF8.GetBytes(installationKey + "\n" + route.RouteKey))))];

    private bool CoolingDown(string routeKey, DateTimeOffset now) =>
        runtime.TryGetValue(routeKey, out var entry) && entry.CooldownUntil > now;

    private RouteRuntime Entry(string routeKey)
    {
        if (!runtime.TryGetValue(routeKey, out var entry)) runtime[routeKey] = entry = new RouteRuntime();
        return entry;
    }

    private static RouteRuntime Copy(RouteRuntime value) => new()
    {
        ConsecutiveFailures = value.ConsecutiveFailures,
        CooldownUntil = value.CooldownUntil,
        LastSuccessAt = value.LastSuccessAt
    };
}

public static class RouteRace
{
    /// <summary>
    /// Starts each route after its StartAfterMs; the first probe that authenticates wins and the
    /// others are cancelled and awaited. Null when every probe fails or the time runs out; a
    /// cancelled token throws.
    /// </summary>
    public static async Task<RouteCandidate?> FirstAuthenticatedAsync(IReadOnlyList<ScheduledRoute> tierRoutes,
        Func<RouteCandidate, CancellationToken, Task<bool>> probe, TimeSpan remaining, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (remaining <= TimeSpan.Zero) return null;
        using var race = CancellationTokenSource.CreateLinkedTokenSource(token);
        race.CancelAfter(remaining);
        var pending = tierRoutes.Select(attempt => AttemptAsync(attempt, probe, race.Token)).ToList();
        RouteCandidate? winner = null;
        while (winner is null && pending.Count > 0)
        {
            var finished = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(finished);
            winner = await finished.ConfigureAwait(false);
        }
        race.Cancel();
        await Task.WhenAll(pending).ConfigureAwait(false);
        if (winner is null) token.ThrowIfCancellationRequested();
        return winner;
    }

    /// <summary>A probe that throws or is cancelled counts as a failed route.</summary>
    private static async Task<RouteCandidate?> AttemptAsync(ScheduledRoute attempt,
        Func<RouteCandidate, CancellationToken, Task<bool>> probe, CancellationToken token)
    {
        try
        {
            await Task.Delay(attempt.StartAfterMs, token).ConfigureAwait(false);
            return await probe(attempt.Route, token).ConfigureAwait(false) ? attempt.Route : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
