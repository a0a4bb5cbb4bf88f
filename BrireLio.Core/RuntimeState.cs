/*
 * Holds immutable summaries of route choices and subscription state; every SubscriptionSummary
 * parameter has a default, so a bare construction gives an inactive subscription in "auto" route
 * mode with zero sequences and null lists and dates.
 */
namespace BrireLio.Core;

/// <summary>
/// Bypass and CountryCode are optional, defaulting to false and an empty string.
/// </summary>
public sealed record RouteChoiceSummary(
    string Key,
    string DisplayName,
    int LatencyMs,
    string Role,
    int PolicyRank,
    bool Bypass = false,
    string CountryCode = "");

public sealed record SubscriptionSummary(
    bool IsActivated = false,
    DateTimeOffset? ServiceValidUntil = null,
    string RouteMode = "auto",
    long ProfileSequence = 0,
    IReadOnlyList<string>? AvailableRoutes = null,
    bool KillSwitchEnabled = false,
    IReadOnlyList<RouteChoiceSummary>? AvailableRouteChoices = null,
    bool AutoStartEnabled = false,
    string? StableUserInfo = null,
    string? StableLabel = null,
    DateTimeOffset? ServiceExpiresAt = null,
    DateTimeOffset? SignedPolicyExpiresAt = null,
    long EntitlementSequence = 0,
    DateTimeOffset? EntitlementValidUntil = null,
    DateTimeOffset? ProfileValidUntil = null);
