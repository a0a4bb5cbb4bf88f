/*
 * Keeps an effective time that never moves backwards while offline, using a boot id and uptime as
 * an anchor. Each call to Advance returns a new anchor that the caller passes back on the next
 * call. Without an authenticated time, the call needs a previous anchor from the same boot whose
 * uptime has not decreased.
 */
namespace BrireLio.Core;

public sealed record OfflineClockAnchor(
    string BootId,
    long UptimeMilliseconds,
    DateTimeOffset EffectiveTime);

public static class OfflineClock
{
    public static OfflineClockAnchor Advance(
        OfflineClockAnchor? previous,
        string bootId,
        long uptimeMilliseconds,
        DateTimeOffset wallTime,
        DateTimeOffset? authenticatedTime = null)
    {
        if (string.IsNullOrWhiteSpace(bootId) || uptimeMilliseconds < 0)
        {
            throw new InvalidOperationException("trusted_time_unavailable");
        }
        if (authenticatedTime == null
            && (previous == null
                || previous.BootId != bootId
                || uptimeMilliseconds < previous.UptimeMilliseconds))
        {
            throw new InvalidOperationException("online_time_refresh_required");
        }
        // The guard above ensures previous is non-null whenever authenticatedTime is null.
        var effective = authenticatedTime ?? previous!.EffectiveTime;
        // Same boot: add the elapsed uptime, e.g. anchor 10:00:00 at 5000 ms and uptime now 65000
        // ms gives 10:01:00.
        if (previous?.BootId == bootId && uptimeMilliseconds >= previous.UptimeMilliseconds)
        {
            effective = Max(
                effective,
                previous.EffectiveTime.AddMilliseconds(uptimeMilliseconds - previous.UptimeMilliseconds));
        }
        // Wall time can only push the result forward.
        effective = Max(effective, wallTime);
        return new OfflineClockAnchor(bootId, uptimeMilliseconds, effective);
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
