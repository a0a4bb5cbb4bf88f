using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrireLio.Service;

public sealed record TrafficRouteAction(IReadOnlyList<string> Ip, IReadOnlyList<string> Domain);
public sealed record TrafficDnsEndpoint(string Url, string Bootstrap);

/// <summary>
/// Sha256 is compared as lowercase hex; ByteCount must equal the exact file length.
/// </summary>
public sealed record TrafficRoutingAsset(string Url, string Sha256, int ByteCount);

/// <summary>
/// The profile's "traffic_policy" object. Every field is required; a missing field, a value of the
/// wrong JSON type or one that breaks a rule below is refused as traffic_policy_invalid.
/// </summary>
public sealed record TrafficRoutingPolicy(
    string SourceRevision,
    TrafficRoutingAsset GeoIp,
    TrafficRoutingAsset GeoSite,
    TrafficDnsEndpoint DomesticDns,
    TrafficDnsEndpoint RemoteDns,
    TrafficRouteAction Block,
    TrafficRouteAction Proxy,
    TrafficRouteAction Direct)
{
    public static TrafficRoutingPolicy FromProfile(string profileJson)
    {
        using var document = JsonDocument.Parse(profileJson, new JsonDocumentOptions { MaxDepth = 32 });
        try
        {
            var policy = document.RootElement.GetProperty("traffic_policy");
            return new TrafficRoutingPolicy(
                Sha256(policy.GetProperty("source_revision")),
                Asset(policy.GetProperty("geoip")),
                Asset(policy.GetProperty("geosite")),
                Dns(policy.GetProperty("domestic_dns")),
                Dns(policy.GetProperty("remote_dns")),
                Action(policy.GetProperty("block")),
                Action(policy.GetProperty("proxy")),
                Action(policy.GetProperty("direct")));
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidOperationException("traffic_policy_invalid");
        }
    }

    /// <summary>The revision and the pinned hashes are 64 lowercase hex digits, as the cache folder requires.</summary>
    private static string Sha256(JsonElement element)
    {
        var value = element.GetString() ?? string.Empty;
        return value.Length == 64 && value.All(char.IsAsciiHexDigitLower) ? value : throw new FormatException();
    }

    private static TrafficRoutingAsset Asset(JsonElement element)
    {
        var byteCount = element.GetProperty("byte_count").GetInt32();
        return byteCount > 0
            ? new TrafficRoutingAsset(Https(element.GetProperty("url")), Sha256(element.GetProperty("sha256")), byteCount)
            : throw new FormatException();
    }

    /// <summary>The resolver is a DNS-over-HTTPS URL; its bootstrap is the IP address its host is pinned to.</summary>
    private static TrafficDnsEndpoint Dns(JsonElement element)
    {
        var bootstrap = element.GetProperty("bootstrap").GetString() ?? string.Empty;
        return System.Net.IPAddress.TryParse(bootstrap, out _)
            ? new TrafficDnsEndpoint(Https(element.GetProperty("url")), bootstrap)
            : throw new FormatException();
    }

    private static string Https(JsonElement element)
    {
        var value = element.GetString() ?? string.Empty;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? value
            : throw new FormatException();
    }

    /// <summary>Both lists must be present, possibly empty; an entry is a non-empty string without spaces or controls.</summary>
    private static TrafficRouteAction Action(JsonElement element)
    {
        string[] Values(string name) => element.GetProperty(name).EnumerateArray()
            .Select(item => item.GetString() is { Length: > 0 } value && !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))
                ? value
                : throw new FormatException())
            .ToArray();
        return new TrafficRouteAction(Values("ip"), Values("domain"));
    }
}
