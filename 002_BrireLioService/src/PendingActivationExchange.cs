using System;

namespace BrireLio.Service;

public sealed record PendingActivationExchange(
    string ChallengeKey,
    string EncryptionPublic,
    string ProofPublic,
    string IdempotencyKey,
    string ProofSignature);

public sealed record ActivationApiResult(string InstallationKey, string Status);
public sealed record ProfileApiResult(System.Text.Json.JsonElement Envelope, DateTimeOffset ReceivedAt);
public sealed record PromoApiResult(DateTimeOffset ServiceValidUntil, int PeriodDays, bool Duplicate);
