namespace BrireLio.Core;

public enum ContinuityPhase
{
    Idle,
    Connecting,
    Reconnecting,
    Connected,
    Blocked,
    Cancelling
}

/// <summary>
/// One consistent view of ConnectionContinuity; ExecuteAt is when the planned attempt is due and
/// LastFullFlowAt when traffic last passed end to end.
/// </summary>
public sealed record ContinuitySnapshot(
    long Generation,
    bool DesiredConnected,
    bool ProtectionEngaged,
    ContinuityPhase Phase,
    int RetryAttempt,
    DateTimeOffset? ExecuteAt,
    DateTimeOffset? LastFullFlowAt,
    int ConsecutiveHealthFailures);

public static class FailoverTimingPolicy
{
    /// <summary>A confirmed full flow older than this is checked again.</summary>
    public static TimeSpan FullFlowFreshness { get; } = TimeSpan.FromSeconds(60);

    /// <summary>Extra time an initial connect gets on top of the selection policy's overall timeout.</summary>
    public static TimeSpan InitialConnectionStartupAllowance { get; } = TimeSpan.FromSeconds(10);

    /// <summary>Time an initial connect gives the engine to start and carry a first full flow.</summary>
    public static TimeSpan InitialFlowProbeBudget { get; } = TimeSpan.FromSeconds(15);
}
