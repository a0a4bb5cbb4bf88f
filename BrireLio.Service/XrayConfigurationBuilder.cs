/*
 * Turns a JSON profile holding a list of routes into Xray client configuration JSON, checking each
 * route field it reads. Build picks one route whose transport is vless-reality: either the first
 * such route, or the one whose route_key matches. It checks that route's fields against fixed
 * patterns and allowed values, then emits a full config with a tun inbound, DNS settings, routing
 * rules from TrafficRoutingPolicy and four outbounds. BuildProbe reuses Build and keeps only the
 * proxy outbound behind a local SOCKS inbound. ParseCandidates turns every supported route into a
 * RouteCandidate, and SameTransport reports whether two profiles give one route identical
 * connection settings and traffic policy.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BrireLio.Core;

namespace BrireLio.Service;

public static class XrayConfigurationBuilder
{
    /// <summary>
    /// Anchored, so the whole value must be 1–128 letters, digits, dots, underscores or hyphens. It
    /// validates keys, ids, the public key, the gRPC service name and every OptionalString value.
    /// </summary>
    private static readonly Regex OpaqueId = new("^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Colons are not allowed, so IPv6 literals fail this pattern; RequiredHost accepts them
    /// through IPAddress.TryParse instead.
    /// </summary>
    private static readonly Regex Host = new("^[A-Za-z0-9.-]{1,253}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The length range starts at zero, so an empty short id passes.
    /// </summary>
    private static readonly Regex Hex = new("^[A-Fa-f0-9]{0,32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// routeMode is either "auto" or a route_key. The result carries the serialized config and the
    /// key of the route actually used, so callers learn which route "auto" chose.
    /// </summary>
    public static BuiltXrayConfiguration Build(string profileJson, string routeMode, string? outboundInterface = null)
    {
        // Nesting deeper than 32 levels makes Parse throw a JsonException before any route is
        // read.
        using var document = JsonDocument.Parse(profileJson, new JsonDocumentOptions { MaxDepth = 32 });
        var root = document.RootElement;
        var routes = root.GetProperty("routes").EnumerateArray().ToArray();
        // In explicit mode route_key is read before IsSupported. Every route scanned before the
        // match therefore needs a string route_key, or GetProperty/GetString throws.
        var route = routeMode == "auto"
            ? routes.FirstOrDefault(IsSupported)
            : routes.FirstOrDefault(candidate => candidate.GetProperty("route_key").GetString() == routeMode && IsSupported(candidate));
        // FirstOrDefault over JsonElement structs yields a default element whose ValueKind is
        // Undefined, which is how "no matching route" is detected.
        if (route.ValueKind == JsonValueKind.Undefined)
        {
            throw new InvalidOperationException("profile_route_unsupported");
        }

        var routeKey = RequiredOpaque(route, "route_key");
        var address = RequiredHost(route, "address");
        // GetInt32 throws on non-integer or out-of-range numbers; the range check below then
        // rejects 0, negatives and values above 65535.
        var port = route.GetProperty("port").GetInt32();
        if (port is < 1 or > 65535)
        {
            throw new InvalidOperationException("profile_route_port_invalid");
        }
        var userId = RequiredOpaque(route, "user_id");
        var publicKey = RequiredOpaque(route, "public_key");
        var serverName = RequiredHost(route, "server_name");
        // A JSON null short_id becomes empty, which the Hex pattern accepts.
        var shortId = route.GetProperty("short_id").GetString() ?? string.Empty;
        if (!Hex.IsMatch(shortId))
        {
            throw new InvalidOperationException("profile_route_short_id_invalid");
        }
        // An absent fingerprint defaults to chrome. A present null yields null, which matches none
        // of the four names and throws.
        var fingerprint = route.TryGetProperty("fingerprint", out var fingerprintElement)
            ? fingerprintElement.GetString()
            : "chrome";
        if (fingerprint is not ("chrome" or "firefox" or "safari" or "edge"))
        {
            throw new InvalidOperationException("profile_route_fingerprint_invalid");
        }
        var network = route.TryGetProperty("network", out var networkElement)
            ? networkElement.GetString()
            : "raw";
        if (network is not ("raw" or "grpc"))
        {
            throw new InvalidOperationException("profile_route_network_invalid");
        }
        // The default depends on the network: a raw route without flow gets "xtls-rprx-vision", a
        // grpc route gets empty. An explicit null flow becomes empty, which is rejected for raw.
        var flow = route.TryGetProperty("flow", out var flowElement)
            ? flowElement.GetString() ?? string.Empty
            : network == "raw" ? "xtls-rprx-vision" : string.Empty;
        if ((network == "raw" && flow != "xtls-rprx-vision") || (network == "grpc" && flow.Length != 0))
        {
            throw new InvalidOperationException("profile_route_flow_invalid");
        }
        // service_name is required and checked only for grpc; for raw it is ignored even when
        // present.
        var serviceName = network == "grpc" ? RequiredOpaque(route, "service_name") : null;
        // Only a literal JSON true passes. false, an absent property or the string "true" leave
        // multiMode false, which throws for grpc.
        var multiMode = network == "grpc" &&
            route.TryGetProperty("grpc_multi_mode", out var multiModeElement) &&
            multiModeElement.ValueKind == JsonValueKind.True;
        if (network == "grpc" && !multiMode)
        {
            throw new InvalidOperationException("profile_route_grpc_mode_invalid");
        }

        var user = new JsonObject
        {
            ["id"] = userId,
            ["encryption"] = "none"
        };
        // flow is empty only on the grpc path, so grpc users get no flow key at all.
        if (flow.Length > 0)
        {
            user["flow"] = flow;
        }

        // The profile's public_key is written under realitySettings "password"; shortId may be an
        // empty string here.
        var streamSettings = new JsonObject
        {
            ["network"] = network,
            ["security"] = "reality",
            ["realitySettings"] = new JsonObject
            {
                ["fingerprint"] = fingerprint,
                ["serverName"] = serverName,
                ["password"] = publicKey,
                ["shortId"] = shortId,
                ["spiderX"] = "/"
            }
        };
        if (network == "grpc")
        {
            streamSettings["grpcSettings"] = new JsonObject
            {
                ["serviceName"] = serviceName,
                ["multiMode"] = true
            };
        }
        // A null, empty or whitespace interface adds no sockopt block.
        if (!string.IsNullOrWhiteSpace(outboundInterface))
        {
            streamSettings["sockopt"] = new JsonObject
            {
                ["interface"] = outboundInterface
            };
        }

        // The policy is parsed again from the raw profile text, independent of the JsonDocument
        // used above.
        var trafficPolicy = TrafficRoutingPolicy.FromProfile(profileJson);
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["dns"] = new JsonObject
            {
                ["hosts"] = new JsonObject
                {
                    [new Uri(trafficPolicy.DomesticDns.Url).Host] = new JsonArray(trafficPolicy.DomesticDns.Bootstrap)
                },
                ["servers"] = new JsonArray
                {
                    new JsonObject
                    {
                        // The domestic server answers only the Direct domain list, and
                        // skipFallback true keeps it out of fallback for other names. The remote
                        // server, with fallback allowed, and the fixed DoH URL handle the rest.
                        ["address"] = trafficPolicy.DomesticDns.Url,
                        ["domains"] = Values(trafficPolicy.Direct.Domain),
                        ["skipFallback"] = true
                    },
                    new JsonObject
                    {
                        ["address"] = trafficPolicy.RemoteDns.Url,
                        ["skipFallback"] = false
                    },
                    "https://8.8.8.8/dns-query"
                },
                ["queryStrategy"] = "UseIPv4",
                ["tag"] = "mir-dns"
            },
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = "IPIfNonMatch",
                ["rules"] = TrafficRules(trafficPolicy, "mir-selected-route")
            },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // TrafficRules matches on this tag; DNS-module traffic is matched by the
                    // "mir-dns" tag set on the dns object above.
                    ["tag"] = "mir-tun",
                    ["port"] = 0,
                    ["protocol"] = "tun",
                    ["settings"] = new JsonObject
                    {
                        ["name"] = "BRIRELIO",
                        ["desc"] = "Wintun",
                        ["mtu"] = 1280,
                        ["gateway"] = new JsonArray("10.64.0.2/32", "fd00:6d69:7276::2/128"),
                        ["dns"] = new JsonArray("1.1.1.1"),
                        ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1"),
                        ["autoOutboundsInterface"] = outboundInterface ?? "auto"
                    }
                }
            },
            ["outbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // This outbound must stay first in the array: BuildProbe copies outbounds[0],
                    // and the rules route to it by this tag.
                    ["tag"] = "mir-selected-route",
                    ["protocol"] = "vless",
                    ["settings"] = new JsonObject
                    {
                        ["vnext"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["address"] = address,
                                ["port"] = port,
                                ["users"] = new JsonArray(user)
                            }
                        }
                    },
                    ["streamSettings"] = streamSettings,
                    ["mux"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["concurrency"] = -1,
                        ["xudpConcurrency"] = 16,
                        ["xudpProxyUDP443"] = "skip"
                    }
                },
                new JsonObject
                {
                    ["tag"] = "mir-direct",
                    ["protocol"] = "freedom",
                    ["settings"] = new JsonObject { ["domainStrategy"] = "UseIP" }
                },
                new JsonObject
                {
                    ["tag"] = "mir-dns-out",
                    ["protocol"] = "dns",
                    ["settings"] = new JsonObject
                    {
                        ["rules"] = new JsonArray(new JsonObject { ["action"] = "hijack" })
                    }
                },
                new JsonObject { ["tag"] = "mir-block", ["protocol"] = "blackhole" }
            }
        };

        // Serialized without indentation into a single line of JSON.
        return new BuiltXrayConfiguration(
            config.ToJsonString(new JsonSerializerOptions { WriteIndented = false }),
            routeKey);
    }

    /// <summary>
    /// Builds the ordered rule list: fixed DNS rules first, then Block, Proxy and Direct lists,
    /// then a catch-all to proxyTag. Xray applies the first rule that matches, so the order decides
    /// the outcome.
    /// </summary>
    private static JsonArray TrafficRules(TrafficRoutingPolicy policy, string proxyTag)
    {
        var rules = new JsonArray
        {
            new JsonObject
            {
                // Port 53 traffic from the tun inbound goes to the dns outbound, whose single rule
                // hijacks it.
                ["type"] = "field",
                ["inboundTag"] = new JsonArray("mir-tun"),
                ["network"] = "udp,tcp",
                ["port"] = "53",
                ["outboundTag"] = "mir-dns-out"
            },
            new JsonObject
            {
                ["type"] = "field",
                ["inboundTag"] = new JsonArray("mir-dns"),
                ["domain"] = new JsonArray($"full:{new Uri(policy.DomesticDns.Url).Host}"),
                ["outboundTag"] = "mir-direct"
            },
            new JsonObject
            {
                ["type"] = "field",
                ["inboundTag"] = new JsonArray("mir-dns"),
                ["ip"] = new JsonArray(policy.DomesticDns.Bootstrap),
                ["outboundTag"] = "mir-direct"
            },
            new JsonObject
            {
                ["type"] = "field",
                ["inboundTag"] = new JsonArray("mir-dns"),
                ["outboundTag"] = proxyTag
            }
        };
        // Adds at most two rules per action, one for domains and one for IPs; an empty list adds
        // no rule.
        void Append(TrafficRouteAction action, string tag)
        {
            if (action.Domain.Count > 0)
            {
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["inboundTag"] = new JsonArray("mir-tun"),
                    ["domain"] = Values(action.Domain),
                    ["outboundTag"] = tag
                });
            }
            if (action.Ip.Count > 0)
            {
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["inboundTag"] = new JsonArray("mir-tun"),
                    ["ip"] = Values(action.Ip),
                    ["outboundTag"] = tag
                });
            }
        }

        // Block is appended before Proxy and Direct, so a domain listed in both Block and Direct
        // is blocked.
        Append(policy.Block, "mir-block");
        Append(policy.Proxy, proxyTag);
        Append(policy.Direct, "mir-direct");
        // Catch-all: any tun traffic not matched above goes through the selected route.
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["inboundTag"] = new JsonArray("mir-tun"),
            ["outboundTag"] = proxyTag
        });
        return rules;
    }

    /// <summary>
    /// Copies each string into a new JsonArray, keeping order and duplicates.
    /// </summary>
    private static JsonArray Values(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }
        return array;
    }

    /// <summary>
    /// Produces a minimal config that exposes one route's proxy outbound as a SOCKS listener, with
    /// the same route selection and validation as Build.
    /// </summary>
    public static string BuildProbe(string profileJson, string selectedRouteKey, int listenPort, string? outboundInterface = null)
    {
        // Ports below 1024 are rejected, as are values above 65535.
        if (listenPort is < 1024 or > 65535)
        {
            throw new InvalidOperationException("probe_port_invalid");
        }
        // selectedRouteKey goes to Build unchanged, so "auto" also works here.
        var built = Build(profileJson, selectedRouteKey, outboundInterface);
        var root = JsonNode.Parse(built.Json)?.AsObject()
            ?? throw new InvalidOperationException("profile_route_invalid");
        // Index 0 is the mir-selected-route outbound. DeepClone is required because a JsonNode
        // that already has a parent cannot be added to another array.
        var outbound = root["outbounds"]?.AsArray()[0]?.DeepClone()
            ?? throw new InvalidOperationException("profile_route_invalid");
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // Listens on loopback only, with no authentication and UDP disabled.
                    ["listen"] = "127.0.0.1",
                    ["port"] = listenPort,
                    ["protocol"] = "socks",
                    ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = false }
                }
            },
            ["outbounds"] = new JsonArray(outbound)
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Returns one candidate per supported route, in profile order, with defaults for absent
    /// optional fields.
    /// </summary>
    public static IReadOnlyList<RouteCandidate> ParseCandidates(string profileJson)
    {
        using var document = JsonDocument.Parse(profileJson, new JsonDocumentOptions { MaxDepth = 32 });
        var array = document.RootElement.GetProperty("routes");
        // The ValueKind check short-circuits first, so GetArrayLength only runs on arrays; arrays
        // of 0 or more than 33 entries are rejected.
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() is < 1 or > 32)
        {
            throw new InvalidOperationException("profile_routes_invalid");
        }
        var candidates = new List<RouteCandidate>();
        foreach (var route in array.EnumerateArray())
        {
            // Unsupported routes are skipped silently, so their other fields are never validated.
            if (!IsSupported(route))
            {
                continue;
            }
            var routeKey = RequiredOpaque(route, "route_key");
            var classId = RequiredOpaque(route, "class");
            // Defaults when absent: health "healthy", manual_priority 100, capacity_band 1,
            // latency_ms 1000, policy_rank 0 (at most 32), no expiry, empty name, bypass false,
            // empty country code.
            candidates.Add(new RouteCandidate(
                            routeKey,
                            classId,
                            OptionalString(route, "health", "healthy"),
                            OptionalInteger(route, "manual_priority", 100, 0, 1_000_000),
                            OptionalInteger(route, "capacity_band", 1, 0, 1_000_000),
                            OptionalInteger(route, "latency_ms", 1000, 0, 600_000),
            RouteRole(route),
            OptionalInteger(route, "policy_rank", 0, 0, 32),
            route.TryGetProperty("route_valid_until", out var validUntil) && validUntil.ValueKind != JsonValueKind.Null ? validUntil.GetDateTimeOffset() : null,
            OptionalDisplayName(route),
            route.TryGetProperty("bypass", out var bypass) && bypass.GetBoolean(),
            OptionalCountryCode(route)));
        }
        // A profile whose routes are all unsupported yields this error rather than an empty list.
        return candidates.Count > 0 ? candidates : throw new InvalidOperationException("profile_route_unsupported");
    }

    /// <summary>
    /// True only if both profiles contain routeKey and agree on connection fields and on the
    /// serialized traffic policy. A missing route on either side returns false instead of throwing.
    /// </summary>
    public static bool SameTransport(string cachedJson, string authorityJson, string routeKey)
    {
        using var cached = JsonDocument.Parse(cachedJson);
        using var authority = JsonDocument.Parse(authorityJson);
        var cachedRoute = cached.RootElement.GetProperty("routes").EnumerateArray()
            .FirstOrDefault(route => route.GetProperty("route_key").GetString() == routeKey);
        var authorityRoute = authority.RootElement.GetProperty("routes").EnumerateArray()
            .FirstOrDefault(route => route.GetProperty("route_key").GetString() == routeKey);
        if (cachedRoute.ValueKind != JsonValueKind.Object || authorityRoute.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // These fields are compared by raw JSON text, so 443 and 443.0 differ. A field absent from
        // both profiles also makes the result false.
        var exactFields = new[] { "address", "port", "user_id", "public_key", "server_name", "short_id", "transport" };
        // These fields are compared after defaulting, so an absent network equals an explicit
        // "raw".
        var defaultedFields = new[] { "fingerprint", "network", "flow", "service_name", "grpc_multi_mode" };
        return exactFields.All(field => cachedRoute.TryGetProperty(field, out var cachedValue) &&
                   authorityRoute.TryGetProperty(field, out var authorityValue) &&
                   cachedValue.GetRawText() == authorityValue.GetRawText()) &&
               defaultedFields.All(field => TransportField(cachedRoute, field) == TransportField(authorityRoute, field)) &&
               JsonSerializer.Serialize(TrafficRoutingPolicy.FromProfile(cachedJson)) ==
               JsonSerializer.Serialize(TrafficRoutingPolicy.FromProfile(authorityJson));
    }

    /// <summary>
    /// Applies the same defaults as Build. For example, a route without flow and without network
    /// resolves flow to "xtls-rprx-vision", matching one that states it explicitly.
    /// </summary>
    private static string TransportField(JsonElement route, string field) => field switch
    {
        "fingerprint" => OptionalString(route, field, "chrome"),
        "network" => OptionalString(route, field, "raw"),
        "flow" => OptionalString(route, field, OptionalString(route, "network", "raw") == "raw" ? "xtls-rprx-vision" : string.Empty, allowEmpty: true),
        "service_name" => OptionalString(route, field, string.Empty, allowEmpty: true),
        "grpc_multi_mode" => route.TryGetProperty(field, out var value) ? value.GetBoolean().ToString() : bool.FalseString,
        _ => throw new InvalidOperationException("profile_route_field_invalid")
    };
    /// <summary>
    /// A route without a transport property, or with any other transport value, counts as
    /// unsupported.
    /// </summary>
    private static bool IsSupported(JsonElement route) =>
        route.TryGetProperty("transport", out var transport) && transport.GetString() == "vless-reality";

    /// <summary>
    /// An absent property throws KeyNotFoundException; a null or invalid value throws the
    /// field-invalid code.
    /// </summary>
    private static string RequiredOpaque(JsonElement route, string property)
    {
        var value = route.GetProperty(property).GetString() ?? string.Empty;
        return OpaqueId.IsMatch(value) ? value : throw new InvalidOperationException("profile_route_field_invalid");
    }

    /// <summary>
    /// Example: "2001:db8::1" fails the Host pattern because of its colons, but IPAddress.TryParse
    /// accepts it, so it is returned unchanged.
    /// </summary>
    private static string RequiredHost(JsonElement route, string property)
    {
        var value = route.GetProperty(property).GetString() ?? string.Empty;
        return Host.IsMatch(value) || System.Net.IPAddress.TryParse(value, out _)
            ? value
            : throw new InvalidOperationException("profile_route_host_invalid");
    }

    /// <summary>
    /// An empty string is accepted only when allowEmpty is set and the element is a JSON string. A
    /// JSON null becomes empty but still fails OpaqueId and throws.
    /// </summary>
    private static string OptionalString(JsonElement route, string property, string fallback, bool allowEmpty = false)
    {
        if (!route.TryGetProperty(property, out var element))
        {
            return fallback;
        }
        var value = element.GetString() ?? string.Empty;
        if ((!allowEmpty || element.ValueKind != JsonValueKind.String || value.Length != 0) && !OpaqueId.IsMatch(value))
        {
            throw new InvalidOperationException("profile_route_field_invalid");
        }
        return value;
    }

    /// <summary>
    /// An absent role means "primary"; any value other than primary or reserve throws.
    /// </summary>
    private static string RouteRole(JsonElement route)
    {
        var role = OptionalString(route, "role", "primary");
        return role is "primary" or "reserve" ? role : throw new InvalidOperationException("profile_route_role_invalid");
    }

    /// <summary>
    /// A present name must be non-blank, at most 64 characters and free of control characters;
    /// absence yields an empty string.
    /// </summary>
    private static string OptionalDisplayName(JsonElement route)
    {
        if (!route.TryGetProperty("display_name", out var element)) return string.Empty;
        var value = element.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 || value.Any(char.IsControl)) throw new InvalidOperationException("profile_route_field_invalid");
        return value;
    }

    /// <summary>
    /// Only two uppercase ASCII letters pass: "DE" is accepted, "de" or "DEU" throw.
    /// </summary>
    private static string OptionalCountryCode(JsonElement route)
    {
        if (!route.TryGetProperty("country_code", out var element)) return string.Empty;
        var value = element.GetString() ?? string.Empty;
        if (value.Length != 2 || !value.All(character => character is >= 'A' and <= 'Z')) throw new InvalidOperationException("profile_route_field_invalid");
        return value;
    }

    /// <summary>
    /// Both bounds are inclusive; a non-integer value makes GetInt32 throw before the range check.
    /// </summary>
    private static int OptionalInteger(JsonElement route, string property, int fallback, int minimum, int maximum)
    {
        if (!route.TryGetProperty(property, out var element)) return fallback;
        var value = element.GetInt32();
        return value < minimum || value > maximum ? throw new InvalidOperationException("profile_route_field_invalid") : value;
    }
}
