/*
 * Immutable data records: one holds a pairing session's key, codes and two expiry times, the other
 * a poll status with an optional secret and defaulted preparation fields.
 */
namespace BrireLio.Service;

public sealed record PairingSessionApiResult(
    string PairingKey,
    string DisplayCode,
    string VisualFingerprint,
    DateTimeOffset ExpiresAt,
    string TelegramStartParameter,
    DateTimeOffset ConfirmationExpiresAt);

public sealed record PairingPollApiResult(
    string Status,
    string? ActivationSecret,
    DateTimeOffset? ExpiresAt = null,
    string PreparationStage = "configuring",
    string? AccessStatus = null);
