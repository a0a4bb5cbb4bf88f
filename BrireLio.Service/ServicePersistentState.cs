/*
 * Holds the service's durable state as one immutable value: a client snapshot plus installation
 * keys, current, previous and candidate profiles with their sequences and validity ends,
 * high-water marks for sequence and time, connection intent, retry bookkeeping, pending activation
 * and pairing data, route history and signing-key details. Only the snapshot is required, and
 * every other member defaults to null, zero or false.
 */
using BrireLio.Core;

namespace BrireLio.Service;

/// <summary>
/// Positional record, so changes are made with with-expressions that produce a new copy. Equality
/// compares RouteHistory by the dictionary object's own Equals, not entry by entry.
/// </summary>
public sealed record ServicePersistentState(
    ClientSnapshot Snapshot,
    string? InstallationKey = null,
    string? PendingInstallationKey = null,
    string? CurrentProfileJson = null,
    long CurrentProfileSequence = 0,
    DateTimeOffset? CurrentProfileValidUntil = null,
    string? PreviousProfileJson = null,
    long PreviousProfileSequence = 0,
    DateTimeOffset? PreviousProfileValidUntil = null,
    string? CandidateProfileJson = null,
    long CandidateProfileSequence = 0,
    DateTimeOffset? CandidateProfileValidUntil = null,
    long HighestSequence = 0,
    DateTimeOffset? HighestObservedTime = null,
    DateTimeOffset? HighestServerTime = null,
    bool DesiredConnected = false,
    DateTimeOffset? LastFullFlowAt = null,
    int RecoveryAttempt = 0,
    DateTimeOffset? RetryNotBefore = null,
    OfflineClockAnchor? ClockAnchor = null,
    string? PendingActivationHash = null,
    string? PendingActivationIdempotencyKey = null,
    string? AuthorityProfileJson = null,
    DateTimeOffset? CandidateStableSince = null,
    IReadOnlyDictionary<string, RouteRuntime>? RouteHistory = null,
    PreferredRouteRecoverySnapshot? PreferredRecovery = null,
    DateTimeOffset? AuthorityProfileValidUntil = null,
    PendingActivationExchange? PendingActivationExchange = null,
    DateTimeOffset? ActiveStableSince = null,
    PendingPairingState? PendingPairing = null,
    string? BootId = null,
    string? RebootMarker = null,
    DateTimeOffset? PendingInstallationExpiresAt = null,
    string? ProfileSigningKeyId = null,
    string? ProfileSigningPublicKey = null)
{
    // Built once and returned as the same instance on every read, wrapping ClientSnapshot.Initial
    // with every other member left at its default.
    public static ServicePersistentState Initial { get; } = new(ClientSnapshot.Initial);
}
