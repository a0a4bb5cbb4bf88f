// Stand-in for the control server, which is not available here: a licence server on loopback
// (System.Net.HttpListener) answering the paths the service's ControlApiClient calls. It never
// grants: every activation token is unknown (404 session_not_found) and every installation-bound
// call is refused (403 installation_not_found). Pairing sessions are made from the client's secret
// and kept in memory; they stay pending until they expire (then 410 pairing_unavailable), because
// the chat bot that would confirm them is not here.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrireLio.Stubs;

public sealed class ControlServer(string prefix) : IDisposable
{
    private readonly HttpListener listener = new() { Prefixes = { prefix } };
    private readonly ConcurrentDictionary<string, Pairing> pairings = new(StringComparer.Ordinal);

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                _ = Task.Run(() => Answer(context));
            }
        });
    }

    public void Dispose() => listener.Close();

    private void Answer(HttpListenerContext context)
    {
        var (status, body) = Route(context.Request);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        try { context.Response.OutputStream.Write(bytes); context.Response.Close(); }
        catch (HttpListenerException) { context.Response.Abort(); }
    }

    private (int, object) Route(HttpListenerRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var old in pairings.Where(pair => pair.Value.ExpiresAt <= now)) pairings.TryRemove(old);
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (path.StartsWith("/v1/installations/", StringComparison.Ordinal)) return (403, Error("installation_not_found"));
        if (request.HttpMethod == "POST" && path == "/v1/activations") return (404, Error("session_not_found"));
        if (request.HttpMethod == "POST" && path == "/v1/pairings") return CreatePairing(request, now);
        if (request.HttpMethod == "GET" && path.StartsWith("/v1/pairings/", StringComparison.Ordinal))
            return pairings.TryGetValue(Uri.UnescapeDataString(path["/v1/pairings/".Length..]), out var pairing)
                && request.Headers["X-Pairing-Secret"] is { } secret
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(pairing.Secret))
                    ? (200, new Dictionary<string, object> { ["status"] = "pending", ["expires_at"] = pairing.ExpiresAt })
                    : (410, Error("pairing_unavailable"));
        return (404, Error("not_found"));
    }

    private (int, object) CreatePairing(HttpListenerRequest request, DateTimeOffset now)
    {
        string? secret = null;
        try
        {
            using var document = JsonDocument.Parse(request.InputStream);
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("secret", out var value)
                && value.ValueKind == JsonValueKind.String) secret = value.GetString();
        }
        catch (JsonException) { }
        if (string.IsNullOrEmpty(secret) || secret.Length > 200) return (400, Error("pairing_secret_required"));
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        var pairing = new Pairing(secret, now.AddMinutes(10));
        pairings[key] = pairing;
        return (201, new Dictionary<string, object>
        {
            ["pairing_key"] = key,
            ["display_code"] = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8"),
            ["visual_fingerprint"] = Convert.ToHexString(digest, 0, 2) + "-" + Convert.ToHexString(digest, 2, 2),
            ["expires_at"] = pairing.ExpiresAt,
            ["telegram_start_parameter"] = "pair_" + key,
            ["confirmation_expires_at"] = now.AddMinutes(5)
        });
    }

    private static Dictionary<string, string> Error(string code) => new() { ["error"] = code };

    private sealed record Pairing(string Secret, DateTimeOffset ExpiresAt);
}
