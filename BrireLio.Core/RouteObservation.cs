using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrireLio.Core;

/// <summary>A route probe result for the control server, tied to one profile and one network epoch.</summary>
public static class RouteObservation
{
    /// <summary>128 random bits as lowercase hex.</summary>
    public static string RandomId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static JsonElement Payload(long sequence, string networkEpoch, int? preferredPolicy,
        RouteProbeSummary summary, bool hasPhysicalInterface, DateTimeOffset observedAt) =>
        JsonSerializer.SerializeToElement(new JsonObject
        {
            ["schema"] = "mir-route-observation/v1",
            ["profile_sequence"] = sequence,
            ["network_epoch"] = networkEpoch,
            ["preferred_policy"] = preferredPolicy,
            ["probes_attempted"] = summary.Attempted,
            ["probes_passed"] = summary.Passed,
            ["healthy"] = summary.Healthy,
            ["has_physical_interface"] = hasPhysicalInterface,
            ["observed_at"] = observedAt.ToUniversalTime()
        });
}

/// <summary>Which country the client is in and which country its route leaves from.</summary>
public static class ClientPresence
{
    public static JsonElement Payload(string platform, string version, string? localCountry,
        string routeCountry, DateTimeOffset observedAt, string? networkType) =>
        JsonSerializer.SerializeToElement(new JsonObject
        {
            ["schema"] = "mir-client-presence/v1",
            ["platform"] = platform,
            ["version"] = version,
            ["local_country"] = localCountry,
            ["route_country"] = routeCountry,
            ["network_type"] = networkType,
            ["observed_at"] = observedAt.ToUniversalTime()
        });
}
