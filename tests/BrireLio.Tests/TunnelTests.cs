/*
 * Checks profile parsing and tunnel safety in two groups. TunnelConfigurationTests feeds a fixed
 * JSON profile, or a copy altered through With, to TrafficRoutingPolicy and
 * XrayConfigurationBuilder. It then compares the built JSON, or the refusal code carried as an
 * InvalidOperationException message. TunnelProtectionTests joins the service collection because
 * WfpController keeps its block in one store under the data root. It checks that the block
 * outlives the handle that set it, follows the kill switch, and is removed by the service's
 * cleanup argument.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using BrireLio.Core;
using BrireLio.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrireLio.Tests;

public class TunnelConfigurationTests
{
    /// <summary>
    /// Sixty-four identical lowercase hex characters, used for source_revision and both sha256
    /// fields.
    /// </summary>
    private static readonly string Hex = new('a', 64);

    /// <summary>
    /// Parsed anew on every call, so a test can change its copy freely; legacy uses an unsupported
    /// transport, raw-1 sets only required fields, and grpc-1 sets every optional one.
    /// </summary>
    internal static JsonObject Profile() => JsonNode.Parse($$"""
        {
          "routes": [
            { "route_key": "legacy", "class": "c0", "transport": "wireguard" },
            { "route_key": "raw-1", "class": "c1", "transport": "vless-reality", "address": "edge.example.net",
              "port": 443, "user_id": "user-1", "public_key": "pk-1", "server_name": "cdn.example.net", "short_id": "ab12" },
            { "route_key": "grpc-1", "class": "c2", "transport": "vless-reality", "address": "::1", "port": 8443,
              "user_id": "user-2", "public_key": "pk-2", "server_name": "cdn.example.net", "short_id": "", "network": "grpc",
              "flow": null, "service_name": "svc", "grpc_multi_mode": true, "role": "reserve", "policy_rank": 1,
              "country_code": "DE", "display_name": "Frankfurt" }
          ],
          "traffic_policy": {
            "source_revision": "{{Hex}}",
            "geoip": { "url": "https://github.com/frayZV/simple-ru-geoip/releases/download/v1/geoip.dat", "sha256": "{{Hex}}", "byte_count": 1000 },
            "geosite": { "url": "https://github.com/frayZV/simple-ru-geosite/releases/download/v1/geosite.dat", "sha256": "{{Hex}}", "byte_count": 2000 },
            "domestic_dns": { "url": "https://dns.example.ru/dns-query", "bootstrap": "127.0.0.53" },
            "remote_dns": { "url": "https://dns.example.com/dns-query", "bootstrap": "::1" },
            "block": { "ip": [], "domain": ["geosite:category-ads"] },
            "proxy": { "ip": [], "domain": [] },
            "direct": { "ip": ["geoip:ru"], "domain": ["geosite:ru"] }
          }
        }
        """)!.AsObject();

    /// <summary>
    /// Changes a fresh profile and returns it serialized, the string form the parsers take.
    /// </summary>
    private static string With(Action<JsonObject> change)
    {
        var profile = Profile();
        change(profile);
        return profile.ToJsonString();
    }

    private static JsonObject Route(JsonObject profile, int index) => profile["routes"]![index]!.AsObject();

    /// <summary>
    /// Refusals arrive as InvalidOperationException with the code as the message.
    /// </summary>
    private static string Refusal(Action action) => Assert.Throws<InvalidOperationException>(action).Message;

    [Fact]
    public void PolicyIsReadFromTheProfile()
    {
        var policy = TrafficRoutingPolicy.FromProfile(Profile().ToJsonString());
        // Fields come through as given, for example the geosite byte_count of 2000.
        Assert.Equal((Hex, 2000, "127.0.0.53"), (policy.SourceRevision, policy.GeoSite.ByteCount, policy.DomesticDns.Bootstrap));
        Assert.Equal(["geosite:ru"], policy.Direct.Domain);
        Assert.Empty(policy.Proxy.Ip);
    }

    /// <summary>
    /// Each case breaks one policy field: an uppercase revision, a zero byte count, a plain-http
    /// resolver, a host name as bootstrap, a domain entry with a space, a null list, or a missing
    /// direct section; all give the same code.
    /// </summary>
    [Theory]
    [InlineData("source_revision", "\"" + "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789" + "\"")]
    [InlineData("geoip.byte_count", "0")]
    [InlineData("domestic_dns.url", "\"http://dns.example.ru/dns-query\"")]
    [InlineData("remote_dns.bootstrap", "\"dns.example.com\"")]
    [InlineData("block.domain", "[\"two words\"]")]
    [InlineData("proxy.ip", "null")]
    [InlineData("direct", null)]
    public void PolicyRefusesInvalidFields(string path, string? json)
    {
        var profile = With(profile =>
        {
            var parts = path.Split('.');
            // Walks from traffic_policy through every path part but the last, so geoip.byte_count
            // stops at the geoip object and direct stops at traffic_policy itself.
            var owner = parts.SkipLast(1).Aggregate(profile["traffic_policy"]!.AsObject(), (node, part) => node[part]!.AsObject());
            // A null json removes the field instead of setting it.
            if (json is null) owner.Remove(parts[^1]);
            else owner[parts[^1]] = JsonNode.Parse(json);
        });
        Assert.Equal("traffic_policy_invalid", Refusal(() => TrafficRoutingPolicy.FromProfile(profile)));
    }

    [Fact]
    public void BuildTakesTheFirstSupportedRouteAndItsPolicy()
    {
        // With auto, legacy is skipped as unsupported, and raw-1, the first supported route, is
        // built.
        var built = XrayConfigurationBuilder.Build(Profile().ToJsonString(), "auto");
        var config = JsonNode.Parse(built.Json)!;
        var outbound = config["outbounds"]![0]!;
        Assert.Equal("raw-1", built.RouteKey);
        Assert.Equal("edge.example.net", (string?)outbound["settings"]!["vnext"]![0]!["address"]);
        // raw-1 gives no flow, so this value comes from a default.
        Assert.Equal("xtls-rprx-vision", (string?)outbound["settings"]!["vnext"]![0]!["users"]![0]!["flow"]);
        // The domestic resolver's host is pinned to its bootstrap address in dns.hosts.
        Assert.Equal("127.0.0.53", (string?)config["dns"]!["hosts"]!["dns.example.ru"]![0]);
        var tags = config["routing"]!["rules"]!.AsArray().Select(rule => (string?)rule!["outboundTag"]).ToArray();
        // Block rules must precede the last direct rule, and the final rule sends everything else
        // to the selected route.
        Assert.True(Array.IndexOf(tags, "mir-block") < Array.LastIndexOf(tags, "mir-direct"));
        Assert.Equal("mir-selected-route", tags[^1]);

        // The third argument becomes the outbound's sockopt interface.
        var grpc = JsonNode.Parse(XrayConfigurationBuilder.Build(Profile().ToJsonString(), "grpc-1", "eth0").Json)!;
        var stream = grpc["outbounds"]![0]!["streamSettings"]!;
        Assert.Equal((true, "eth0"), ((bool)stream["grpcSettings"]!["multiMode"]!, (string?)stream["sockopt"]!["interface"]));
        // For grpc-1, whose flow is null, no flow is set.
        Assert.Null(grpc["outbounds"]![0]!["settings"]!["vnext"]![0]!["users"]![0]!["flow"]);
    }

    /// <summary>
    /// Each case breaks one field of raw-1 (index 1) or grpc-1 (index 2) and expects that route's
    /// own code; grpc_multi_mode false is refused although it is a valid bool.
    /// </summary>
    [Theory]
    [InlineData(1, "port", "0", "profile_route_port_invalid")]
    [InlineData(1, "short_id", "\"xyz\"", "profile_route_short_id_invalid")]
    [InlineData(1, "fingerprint", "\"opera\"", "profile_route_fingerprint_invalid")]
    [InlineData(1, "network", "\"ws\"", "profile_route_network_invalid")]
    [InlineData(1, "flow", "\"\"", "profile_route_flow_invalid")]
    [InlineData(1, "address", "\"bad host!\"", "profile_route_host_invalid")]
    [InlineData(1, "user_id", "\"a/b\"", "profile_route_field_invalid")]
    [InlineData(1, "transport", "\"wireguard\"", "profile_route_unsupported")]
    [InlineData(2, "grpc_multi_mode", "false", "profile_route_grpc_mode_invalid")]
    public void BuildRefusesInvalidRoutes(int index, string field, string json, string code)
    {
        var profile = With(profile => Route(profile, index)[field] = JsonNode.Parse(json));
        var key = index == 1 ? "raw-1" : "grpc-1";
        Assert.Equal(code, Refusal(() => XrayConfigurationBuilder.Build(profile, key)));
    }

    [Fact]
    public void ProbeListensOnLoopbackAndCarriesOnlyTheRoute()
    {
        var probe = JsonNode.Parse(XrayConfigurationBuilder.BuildProbe(Profile().ToJsonString(), "grpc-1", 20000))!;
        var inbound = probe["inbounds"]![0]!;
        // The probe takes a socks inbound on loopback at the given port and carries only grpc-1's
        // outbound.
        Assert.Equal(("127.0.0.1", 20000, "socks"), ((string?)inbound["listen"], (int)inbound["port"]!, (string?)inbound["protocol"]));
        Assert.Equal("::1", (string?)Assert.Single(probe["outbounds"]!.AsArray())!["settings"]!["vnext"]![0]!["address"]);
        // Port 1023 is refused as a probe port.
        Assert.Equal("probe_port_invalid", Refusal(() => XrayConfigurationBuilder.BuildProbe(Profile().ToJsonString(), "raw-1", 1023)));
    }

    [Fact]
    public void CandidatesSkipUnsupportedRoutesAndTakeDefaults()
    {
        var candidates = XrayConfigurationBuilder.ParseCandidates(Profile().ToJsonString());
        Assert.Equal(["raw-1", "grpc-1"], candidates.Select(candidate => candidate.RouteKey));
        // raw-1 sets none of the optional fields, so it equals a candidate built from key and
        // class alone.
        Assert.Equal(new RouteCandidate("raw-1", "c1"), candidates[0]);
        Assert.Equal(("reserve", 1, "DE", "Frankfurt"),
            (candidates[1].Role, candidates[1].PolicyRank, candidates[1].CountryCode, candidates[1].DisplayName));
        // A list of thirty-three copies of raw-1 is refused as a whole.
        var crowded = With(profile => profile["routes"] = new JsonArray([.. Enumerable.Range(0, 33).Select(_ => Route(Profile(), 1).DeepClone())]));
        Assert.Equal("profile_routes_invalid", Refusal(() => XrayConfigurationBuilder.ParseCandidates(crowded)));
    }

    [Theory]
    [InlineData("role", "\"backup\"", "profile_route_role_invalid")]
    [InlineData("country_code", "\"de\"", "profile_route_field_invalid")]
    [InlineData("policy_rank", "33", "profile_route_field_invalid")]
    [InlineData("transport", "\"wireguard\"", "profile_route_unsupported")]
    public void CandidatesRefuseInvalidRoutes(string field, string json, string code)
    {
        // Route 2 is also switched to wireguard, so raw-1 is the only supported route and its
        // fault alone sets the code; in the last case all three routes are wireguard, which gives
        // profile_route_unsupported.
        var profile = With(profile =>
        {
            Route(profile, 1)[field] = JsonNode.Parse(json);
            Route(profile, 2)["transport"] = "wireguard";
        });
        Assert.Equal(code, Refusal(() => XrayConfigurationBuilder.ParseCandidates(profile)));
    }

    [Fact]
    public void SameTransportComparesDefaultedFieldsAndThePolicy()
    {
        var cached = Profile().ToJsonString();
        // An explicit network of raw counts as the same as leaving it unset.
        Assert.True(XrayConfigurationBuilder.SameTransport(cached, With(profile => Route(profile, 1)["network"] = "raw"), "raw-1"));
        // A port given as the string 443 counts as a change.
        Assert.False(XrayConfigurationBuilder.SameTransport(cached, With(profile => Route(profile, 1)["port"] = "443"), "raw-1"));
        // A policy change counts even when the route itself is unchanged.
        Assert.False(XrayConfigurationBuilder.SameTransport(cached,
            With(profile => profile["traffic_policy"]!["direct"]!["ip"] = new JsonArray()), "raw-1"));
        // A route key that neither profile holds gives false.
        Assert.False(XrayConfigurationBuilder.SameTransport(cached, cached, "missing"));
    }
}

/// <summary>The block is machine-wide (one store under the data root), so these run with the other service tests.</summary>
[Collection("service")]
public class TunnelProtectionTests
{
    /// <summary>
    /// A path that is never created.
    /// </summary>
    private static readonly string MissingEngine = Path.Combine(TestEnvironment.DataRoot, "no-engine");

    /// <summary>
    /// A separate controller reads the persisted filters, so the check does not go through the
    /// handle that set the block.
    /// </summary>
    private static bool BlockStands()
    {
        using var wfp = new WfpController();
        return wfp.HasPersistentFilters;
    }

    [Fact]
    public void BlockStandsForEverySessionUntilDisengaged()
    {
        var engine = Path.Combine(TestEnvironment.DataRoot, "engine");
        File.WriteAllText(engine, "");
        using var wfp = new WfpController();
        wfp.Engage(engine);
        // Engaging twice and then disengaging once still removes the block, so engagements are not
        // counted.
        wfp.Engage(engine);
        Assert.True(BlockStands());
        // The engine's own permit names it by application ID.
        Assert.Contains("d78e1e87-8644-4ea5-9437-d809ecefc971", File.ReadAllText(Path.Combine(TestEnvironment.DataRoot, "wfp-filters")));
        wfp.Disengage();
        Assert.False(BlockStands());
        // After Disengage, the filter record in the data root is empty.
        Assert.Empty(File.ReadAllText(Path.Combine(TestEnvironment.DataRoot, "wfp-filters")));
    }

    [Fact]
    public async Task TunnelWithoutEngineNeverReportsSuccess()
    {
        using var tunnel = new TunnelSupervisor(NullLogger<TunnelSupervisor>.Instance);
        var profile = TunnelConfigurationTests.Profile().ToJsonString();
        // With no engine present, connect reports xray_unavailable and never claims full-flow
        // acceptance.
        var result = await tunnel.ConnectAsync(profile, "raw-1", TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.Equal((false, "raw-1", "xray_unavailable"), (result.FullFlowAccepted, result.RouteKey, result.DiagnosticCode));
        Assert.False(await tunnel.ProbeRouteAsync(profile, "raw-1", CancellationToken.None));
        // Observation makes no attempts at all.
        Assert.Equal(0, (await tunnel.ObserveRouteAsync(profile, "raw-1", CancellationToken.None)).Attempted);

        tunnel.Disconnect(allow: false);
        // Disconnect without allow, followed by PrepareForServiceStop(true), is expected to leave
        // SafetyShape at (true, null).
        tunnel.PrepareForServiceStop(true);
        Assert.Equal(new TunnelSafetyShape(true, null), tunnel.SafetyShape);
        // Disconnect with allow clears that evidence.
        tunnel.Disconnect(allow: true);
        Assert.False(tunnel.SafetyShape.HasPersistentProtectionEvidence);
    }

    [Fact]
    public async Task CleanupArgumentRemovesTheBlockWithoutStartingTheHost()
    {
        // Engages the block with a missing engine path; the block stays after the controller is
        // disposed.
        using (var wfp = new WfpController()) wfp.Engage(MissingEngine);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BrireLioService.dll"));
        start.ArgumentList.Add("--cleanup-wfp");
        // The child process gets the same data root, so it sees the block this test set.
        start.Environment["BRIRELIO_DATA_ROOT"] = TestEnvironment.DataRoot;
        using var process = Process.Start(start)!;
        // Reading stdout starts before the wait, so a full output pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        try
        {
            Assert.True(process.WaitForExit(20_000));
            Assert.Equal(0, process.ExitCode);
            // The absence of the host start message shows the cleanup ran without starting the
            // host.
            Assert.DoesNotContain("Application started", await output);
            Assert.False(BlockStands());
        }
        finally
        {
            // Kills the child and its tree if it is still running after the 20-second wait.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task KillSwitchEngagesAndReleasesTheBlock()
    {
        // Built directly over a new store and identity in the shared data root, not through
        // ServiceHost.
        var coordinator = new ClientCoordinator(new ProtectedStateStore(), new DeviceIdentity(),
            new TunnelSupervisor(NullLogger<TunnelSupervisor>.Instance), NullLogger<ClientCoordinator>.Instance);
        foreach (var enabled in new[] { true, false })
        {
            // The block is compared only after EnforceAccessBoundaryAsync runs; true must leave it
            // standing and false must remove it.
            var response = await coordinator.ExecuteAsync(
                new PipeRequest(PipeProtocol.Version, PipeCommandKind.SetKillSwitch, KillSwitchEnabled: enabled), CancellationToken.None);
            Assert.True(response.Success);
            await coordinator.EnforceAccessBoundaryAsync(CancellationToken.None);
            Assert.Equal(enabled, BlockStands());
        }
    }
}
