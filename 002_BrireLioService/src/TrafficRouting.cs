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
