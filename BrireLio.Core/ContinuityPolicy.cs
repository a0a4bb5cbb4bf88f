/*
 * Tracks whether a connection is wanted, its phase and when the next attempt should run, as one
 * immutable snapshot that is replaced under a lock. RequestConnect, AttemptFailed, Disconnect and
 * Block each raise a generation number, as Attach does unless it returns early. Plans carry that
 * generation, and later result calls are ignored unless their generation is still current and a
 * connection is still wanted. A failed attempt schedules a retry after a growing backoff delay. A
 * connected link becomes due for a check once its last accepted full flow is older than the
 * freshness window.
 */
namespace BrireLio.Core;

/// <summary>
/// Generation ties the plan to the snapshot that issued it, and ExecuteAt is when the caller should
/// run the attempt.
/// </summary>
public sealed record ContinuityPlan(long Generation, DateTimeOffset ExecuteAt);

public sealed class ConnectionContinuity
{
    private readonly object sync = new();
    private readonly TimeSpan freshness;
    private readonly IReadOnlyList<TimeSpan> backoff;
    private readonly int failureThreshold;
    private ContinuitySnapshot value;

    public ConnectionContinuity(
        TimeSpan? fullFlowFreshness = null,
        IReadOnlyList<TimeSpan>? retryBackoff = null,
        int healthFailureThreshold = 2)
    {
        // Without an argument the freshness window comes from
        // FailoverTimingPolicy.FullFlowFreshness.
        freshness = fullFlowFreshness ?? FailoverTimingPolicy.FullFlowFreshness;
        backoff = ValidateBackoff(retryBackoff ?? [
            TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30)
        ]);
        // Accepted thresholds are 2 through 10; any other value throws while the object is still
        // being built.
        if (healthFailureThreshold < 2 || healthFailureThreshold > 10) throw new ArgumentOutOfRangeException(nameof(healthFailureThreshold));
        failureThreshold = healthFailureThreshold;
        // Starts at generation 0, not wanted and Idle, with protection engaged.
        value = new ContinuitySnapshot(0, false, true, ContinuityPhase.Idle, 0, null, null, 0);
    }

    public ContinuitySnapshot Snapshot { get { lock (sync) return value; } }
    public ContinuityPlan RequestConnect(DateTimeOffset now, bool reconnecting = false)
    {
        lock (sync)
        {
            value = value with
            {
                Generation = value.Generation + 1,
                DesiredConnected = true,
                ProtectionEngaged = true,
                Phase = reconnecting ? ContinuityPhase.Reconnecting : ContinuityPhase.Connecting,
                RetryAttempt = 0,
                ExecuteAt = now,
                LastFullFlowAt = null,
                ConsecutiveHealthFailures = 0,
            };
            // A connect plan runs at once; reconnecting changes only the phase, and the attempt
            // count and health history are cleared.
            return new(value.Generation, now);
        }
    }

    public bool FullFlowAccepted(long generation, DateTimeOffset now)
    {
        lock (sync)
        {
            if (!IsCurrentDesired(generation)) return false;
            value = value with { Phase = ContinuityPhase.Connected, RetryAttempt = 0, ExecuteAt = null,
                LastFullFlowAt = now, ConsecutiveHealthFailures = 0 };
            return true;
        }
    }

    public bool FullFlowRejected(long generation)
    {
        lock (sync)
        {
            // Rejections count only while Connected. With threshold 2, the first returns false and
            // the second true. The counter is not reset here, so later rejections keep returning
            // true until an acceptance or a new generation.
            if (!IsCurrentDesired(generation) || value.Phase != ContinuityPhase.Connected) return false;
            value = value with { ConsecutiveHealthFailures = value.ConsecutiveHealthFailures + 1 };
            return value.ConsecutiveHealthFailures >= failureThreshold;
        }
    }

    public ContinuityPlan? AttemptFailed(long generation, DateTimeOffset now)
    {
        lock (sync)
        {
            if (!IsCurrentDesired(generation)) return null;
            // With the default delays and RetryAttempt 0, the index is 0 and the retry is due now.
            // At 6 or above, the index stays at 6, so each later retry waits 30 seconds.
            int index = Math.Min(value.RetryAttempt, backoff.Count - 1);
            DateTimeOffset due = now + backoff[index];
            value = value with
            {
                Generation = value.Generation + 1,
                Phase = ContinuityPhase.Reconnecting,
                RetryAttempt = Math.Min(index + 1, backoff.Count),
                ExecuteAt = due,
                LastFullFlowAt = null,
                ConsecutiveHealthFailures = 0,
            };
            return new(value.Generation, due);
        }
    }

    public bool FullFlowCheckDue(DateTimeOffset now)
    {
        lock (sync)
        {
            // Only reads state; the caller must still report the check's outcome through
            // FullFlowAccepted or FullFlowRejected.
            return value.DesiredConnected && value.Phase == ContinuityPhase.Connected &&
                value.LastFullFlowAt is { } accepted && now - accepted >= freshness;
        }
    }

    /// <summary>
    /// The new generation makes any pending plan stale. With allowDirect false, protection stays
    /// engaged while idle.
    /// </summary>
    public void Disconnect(bool allowDirect) { lock (sync) value = value with { Generation = value.Generation + 1, DesiredConnected = false, ProtectionEngaged = !allowDirect, Phase = ContinuityPhase.Idle, RetryAttempt = 0, ExecuteAt = null, LastFullFlowAt = null, ConsecutiveHealthFailures = 0 }; }
    /// <summary>
    /// Unlike Disconnect, protection always stays engaged, and only RequestConnect leaves Blocked.
    /// </summary>
    public void Block() { lock (sync) value = value with { Generation = value.Generation + 1, DesiredConnected = false, ProtectionEngaged = true, Phase = ContinuityPhase.Blocked, RetryAttempt = 0, ExecuteAt = null, LastFullFlowAt = null, ConsecutiveHealthFailures = 0 }; }
    /// <summary>
    /// Re-adopts a running, revalidated tunnel on routeKey: the continuity becomes Connected for the
    /// current desire under a new generation with a fresh full-flow time. A link already Connected
    /// keeps its generation and health history, and Blocked stays blocked until RequestConnect.
    /// </summary>
    public void Attach(string routeKey)
    {
        lock (sync)
        {
            if (value.Phase == ContinuityPhase.Blocked || value.DesiredConnected && value.Phase == ContinuityPhase.Connected) return;
            value = value with { Generation = value.Generation + 1, DesiredConnected = true, ProtectionEngaged = true, Phase = ContinuityPhase.Connected, RetryAttempt = 0, ExecuteAt = null, LastFullFlowAt = DateTimeOffset.UtcNow, ConsecutiveHealthFailures = 0 };
        }
    }
    /// <summary>
    /// Returns the profile that stays current when both a current and a candidate profile are held:
    /// a candidate that is not the accepted authority profile is still unproven, so current stays;
    /// a candidate equal to the authority profile is promoted.
    /// </summary>
    public static string CandidatePromotion(bool candidateDiffersFromAuthority, string current, string candidate) =>
        candidateDiffersFromAuthority ? current : candidate;
    public bool IsCurrent(long generation) { lock (sync) return value.Generation == generation; }
    /// <summary>
    /// Reads value without locking, so it is called only from inside the lock.
    /// </summary>
    private bool IsCurrentDesired(long generation) => value.Generation == generation && value.DesiredConnected && value.Phase != ContinuityPhase.Blocked;
    private static IReadOnlyList<TimeSpan> ValidateBackoff(IReadOnlyList<TimeSpan> value)
    {
        // An empty list would make the backoff index -1, and a negative delay would schedule a
        // retry in the past.
        if (value.Count == 0) throw new ArgumentException("retry_backoff_empty", nameof(value));
        if (value.Any(delay => delay < TimeSpan.Zero)) throw new ArgumentException("retry_backoff_negative", nameof(value));
        return value;
    }
}
