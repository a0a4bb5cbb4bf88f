/*
 * Tracks whether traffic is on the primary or the reserve route and decides when failing back to
 * primary is allowed. Connected switches roles, RecordPrimaryProbe builds a streak of spaced
 * primary successes while on reserve and reports readiness, and FailbackFailed clears that streak.
 * Every read and write of the one snapshot happens under a single lock.
 */
namespace BrireLio.Core;

/// <summary>A bounded, credential-free state transition.</summary>
public sealed record PreferredRouteRecoverySnapshot(
    string ActiveRole = "primary",
    DateTimeOffset? ReserveSince = null,
    int ConsecutivePrimarySuccesses = 0,
    DateTimeOffset? LastPrimaryProbeAt = null,
    DateTimeOffset? PrimaryHealthySince = null);

/// <summary>Deterministically enforces reserve dwell and primary-route recovery proof.</summary>
public sealed class PreferredRouteRecovery
{
    private readonly object sync = new();
    private readonly int requiredSuccesses;
    private readonly TimeSpan spacing;
    private readonly TimeSpan dwell;
    private PreferredRouteRecoverySnapshot value = new();

    public PreferredRouteRecovery(
        int requiredSuccesses = 3,
        TimeSpan? probeSpacing = null,
        TimeSpan? minimumReserveDwell = null)
    {
        this.requiredSuccesses = requiredSuccesses;
        spacing = probeSpacing ?? TimeSpan.FromMinutes(1);
        dwell = minimumReserveDwell ?? TimeSpan.FromMinutes(10);
        // Accepted ranges are 2 to 20 successes, a spacing of 10 seconds to 1 hour, and a dwell no
        // shorter than the spacing and no longer than one day.
        if (this.requiredSuccesses is < 2 or > 20) throw new ArgumentOutOfRangeException(nameof(this.requiredSuccesses));
        if (spacing < TimeSpan.FromSeconds(10) || spacing > TimeSpan.FromHours(1))
            throw new ArgumentOutOfRangeException(nameof(probeSpacing));
        if (dwell < spacing || dwell > TimeSpan.FromDays(1))
            throw new ArgumentOutOfRangeException(nameof(minimumReserveDwell));
    }

    public void Restore(PreferredRouteRecoverySnapshot snapshot)
    {
        // A streak with no healthy-since time cannot be trusted, so the success count is zeroed
        // when such a snapshot is restored.
        lock (sync) value = snapshot.PrimaryHealthySince == null
            ? snapshot with { ConsecutivePrimarySuccesses = 0 }
            : snapshot;
    }

    public PreferredRouteRecoverySnapshot Snapshot
    {
        get { lock (sync) return value; }
    }

    /// <summary>First connection on primary starts fresh; a reserve outage preserves original dwell start.</summary>
    public PreferredRouteRecoverySnapshot Connected(string role, DateTimeOffset now)
    {
        lock (sync)
        {
            if (role is not ("primary" or "reserve")) throw new ArgumentException("route_role_invalid", nameof(role));
            // Primary discards all recovery state. Reserve keeps ReserveSince when it is already
            // on reserve, so reconnecting there does not restart the dwell timer.
            value = role == "primary"
                ? new PreferredRouteRecoverySnapshot()
                : value with
                {
                    ActiveRole = "reserve",
                    ReserveSince = value.ActiveRole == "reserve" ? value.ReserveSince : now
                };
            return value;
        }
    }

    /// <summary>Records one real measurement.</summary>
    public bool RecordPrimaryProbe(bool succeeded, DateTimeOffset now)
    {
        lock (sync)
        {
            if (value.ActiveRole != "reserve" || value.ReserveSince is not { } reserveSince) return false;
            var lastProbe = value.LastPrimaryProbeAt;
            // A probe time earlier than the last recorded probe is handled like a failed probe.
            if (!succeeded || lastProbe is { } last && now < last)
            {
                FailbackFailed(now);
                return false;
            }

            // A success that arrives sooner than the spacing after the last probe is ignored and
            // leaves the state unchanged.
            if (lastProbe is { } earlier && now - earlier < spacing) return false;

            // A gap of up to twice the spacing, and at least two minutes, keeps the streak going.
            // A 1-minute spacing gives a 2-minute window and a 5-minute spacing gives 10 minutes.
            // A longer gap, or no earlier probe, restarts the count at one, healthy from now.
            var cleanWindow = spacing * 2 > TimeSpan.FromMinutes(2) ? spacing * 2 : TimeSpan.FromMinutes(2);
            var clean = lastProbe is { } previous && now - previous <= cleanWindow;
            var healthySince = clean ? value.PrimaryHealthySince ?? now : now;
            var successes = clean ? value.ConsecutivePrimarySuccesses + 1 : 1;
            value = value with
            {
                ConsecutivePrimarySuccesses = successes,
                LastPrimaryProbeAt = now,
                PrimaryHealthySince = healthySince
            };
            // With the defaults (3 successes, 1-minute spacing, 10-minute dwell), probes each
            // minute from a healthy-since time T first return true at T+10 minutes, if reserve
            // began by then.
            return successes >= requiredSuccesses && now - reserveSince >= dwell
                && now - healthySince >= TimeSpan.FromMinutes(10);
        }
    }

    public PreferredRouteRecoverySnapshot FailbackFailed(DateTimeOffset now)
    {
        lock (sync)
        {
            if (value.ActiveRole == "reserve")
                value = value with { ConsecutivePrimarySuccesses = 0, LastPrimaryProbeAt = now, PrimaryHealthySince = null };
            return value;
        }
    }
}
