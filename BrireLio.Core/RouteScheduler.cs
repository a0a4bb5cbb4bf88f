/*
 * Defines the data for choosing routes: an immutable candidate route with defaults for health,
 * priority, capacity, latency and role, a mutable per-route record of failures, cooldown and last
 * success, and a pairing of a route with a start delay in milliseconds.
 */
namespace BrireLio.Core;

public sealed record RouteCandidate(
    string RouteKey,
    string FailureClass,
    string Health = "healthy",
    int ManualPriority = 100,
    int CapacityBand = 1,
    int LatencyMs = 1000,
    string Role = "primary",
    int PolicyRank = 0,
    DateTimeOffset? RouteValidUntil = null,
    string DisplayName = "",
    bool Bypass = false,
    string CountryCode = "")
{
    /// <summary>A route without RouteValidUntil never expires; otherwise it lapses at that instant.</summary>
    public bool EligibleAt(DateTimeOffset time) => RouteValidUntil is null || RouteValidUntil > time;
}

/// <summary>
/// Unlike the positional records here, its properties have setters, so failure counts and
/// timestamps can be changed in place on the same instance.
/// </summary>
public sealed class RouteRuntime
{
    public int ConsecutiveFailures { get; set; }

    public DateTimeOffset? CooldownUntil { get; set; }

    public DateTimeOffset? LastSuccessAt { get; set; }
}

public sealed record ScheduledRoute(RouteCandidate Route, int StartAfterMs);
