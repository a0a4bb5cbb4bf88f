using System;

namespace BrireLio.Service;

public sealed record PendingActivationExchange(
    string ChallengeKey,
    string EncryptionPublic,
    string ProofPublic,
    string IdempotencyKey,
    string ProofSignature,
    ActivationApiResult Result = null!,
    PendingActivationPhase Phase = PendingActivationPhase.Refresh,
    string? ReasonCode = null,
    int Attempt = 0,
    DateTimeOffset? RetryNotBefore = null,
    string ErrorCode = "session_consumed")
{
    // A result the server already gave, kept while its follow-up is retried; ErrorCode is the
    // server's answer when the same token comes again, so the kept result stands in. The proof
    // fields stay empty.
    internal PendingActivationExchange(ActivationApiResult result, PendingActivationPhase phase, string reasonCode)
        : this("", "", "", "", "", result, phase, reasonCode) { }
}

public sealed record ActivationApiResult(string InstallationKey, string Status, DateTimeOffset? ServiceValidUntil = null, ProfileApiResult? Profile = null)
{
    public bool IsReady => Status == "ready";
}
public sealed record ProfileApiResult(System.Text.Json.JsonElement Envelope, DateTimeOffset ReceivedAt,
    string PayloadJson, long Sequence, DateTimeOffset? ProfileValidUntil, DateTimeOffset? ServiceValidUntil,
    DateTimeOffset? SignedPolicyExpiresAt, DateTimeOffset? InstallationValidUntil, DateTimeOffset? EntitlementValidUntil,
    string CustomerUserInfo, bool ClockRecovered);
public sealed record PromoApiResult(DateTimeOffset ServiceValidUntil, int PeriodDays, bool Duplicate);
