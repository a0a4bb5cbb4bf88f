using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrireLio.Core;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BrireLio.Tests")]

namespace BrireLio.Service;

/// <summary>
/// JSON client of the control server. A server error ({"error":"code"}) becomes
/// ControlApiException; a request that fails before a response, ControlTransportException.
/// Installation-bound requests carry a timestamp and the identity's signature over
/// "METHOD\npath\ntimestamp\nbase64url(SHA-256(body))".
/// </summary>
public sealed class ControlApiClient(Uri origin, DeviceIdentity identity) : IDisposable
{
    /// <summary>
    /// Snake-case naming maps ActivationResponse.InstallationKey to "installation_key", and sends
    /// anonymous bodies such as publicKey as "public_key". RespectNullableAnnotations makes a JSON
    /// null in a non-nullable property fail deserialization instead of passing through.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        RespectNullableAnnotations = true
    };
    /// <summary>
    /// When this 30-second timeout expires, HttpClient throws an OperationCanceledException while
    /// the caller's token is still uncancelled, so SendAsync reports it as control_plane_timeout.
    /// </summary>
    private readonly HttpClient http = new() { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(30) };

    public async Task<ActivationApiResult> ActivateAsync(string token, string publicKey, CancellationToken cancellationToken)
    {
        // Activation passes no installation, so it carries no signature; the public key sent here
        // is what later signatures are checked against.
        var result = await SendAsync<ActivationResponse>(HttpMethod.Post, "v1/activations", "/v1/activations",
            new { token, publicKey }, null, cancellationToken).ConfigureAwait(false);
        // The profile returned with activation is verified against the installation key issued in
        // this same response.
        return new(result.InstallationKey, result.Status, result.ServiceValidUntil,
            result.Profile is { } profile ? Verify(profile, result.InstallationKey) : null);
    }

    /// <summary>
    /// safePath keeps the "{installation}" placeholder, so the installation key never reaches
    /// transport diagnostics.
    /// </summary>
    public async Task<ProfileApiResult> GetProfileAsync(string installation, CancellationToken cancellationToken) =>
        Verify(await SendAsync<JsonElement>(HttpMethod.Get, $"v1/installations/{Uri.EscapeDataString(installation)}/profile",
            "/v1/installations/{installation}/profile", null, installation, cancellationToken).ConfigureAwait(false), installation);

    public Task<PairingSessionApiResult> CreatePairingAsync(string secret, CancellationToken cancellationToken) =>
        SendAsync<PairingSessionApiResult>(HttpMethod.Post, "v1/pairings", "/v1/pairings", new { secret }, null, cancellationToken);

    /// <summary>The pairing secret travels in a header, so only its creator can poll it.</summary>
    public Task<PairingPollApiResult> PollPairingAsync(PendingPairingState pending, CancellationToken cancellationToken) =>
        SendAsync<PairingPollApiResult>(HttpMethod.Get, $"v1/pairings/{Uri.EscapeDataString(pending.PairingKey)}",
            "/v1/pairings/{pairing}", null, null, cancellationToken, pending.LocalSecret);

    public Task<PromoApiResult> RedeemPromoAsync(string installation, string code, CancellationToken cancellationToken) =>
        SendAsync<PromoApiResult>(HttpMethod.Post, $"v1/installations/{Uri.EscapeDataString(installation)}/promo",
            "/v1/installations/{installation}/promo", new { code }, installation, cancellationToken);

    public Task SubmitClientPresenceAsync(string installation, JsonElement payload, CancellationToken cancellationToken) =>
        SubmitAsync(installation, "presence", payload, cancellationToken);

    public Task SubmitRouteObservationAsync(string installation, JsonElement payload, CancellationToken cancellationToken) =>
        SubmitAsync(installation, "route-observations", payload, cancellationToken);

    public Task SubmitDiagnosticsAsync(string installation, JsonElement payload, CancellationToken cancellationToken) =>
        SubmitAsync(installation, "diagnostics", payload, cancellationToken);

    public void Dispose() => http.Dispose();

    private Task SubmitAsync(string installation, string kind, JsonElement payload, CancellationToken cancellationToken) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"v1/installations/{Uri.EscapeDataString(installation)}/{kind}",
            "/v1/installations/{installation}/" + kind, payload, installation, cancellationToken);

    /// <summary>
    /// Accepts the envelope only after signature, binding, sequence and time checks against the
    /// configured signer, decrypting it with this installation's key.
    /// </summary>
    private ProfileApiResult Verify(JsonElement envelope, string installation)
    {
        // Configuration is loaded on every verification, and its single signing key is the only
        // signer this envelope is checked against.
        var configuration = ClientConfiguration.Load(ServicePaths.Configuration);
        var now = DateTimeOffset.UtcNow;
        var verified = ProfileEnvelopeProcessor.VerifyAndDecrypt(envelope, installation, 0, now,
            new Dictionary<string, byte[]> { [configuration.ProfileSigningKeyId] = Convert.FromBase64String(configuration.ProfileSigningPublicKey) },
            identity);
        using var payload = JsonDocument.Parse(verified.PayloadJson);
        var root = payload.RootElement;
        // An absent or non-string field gives null, but a string that is not a valid date throws
        // FormatException.
        DateTimeOffset? Time(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetDateTimeOffset() : null;
        // ClockRecovered: the signed issuance is ahead of this machine's clock (within the
        // allowed skew), so the clock was behind.
        return new(envelope, now, verified.PayloadJson, verified.Sequence, verified.ExpiresAt, verified.ServiceValidUntil,
            Time("signed_policy_expires_at"), Time("installation_valid_until"), Time("entitlement_valid_until"),
            root.TryGetProperty("customer_user_info", out var user) && user.ValueKind == JsonValueKind.String ? user.GetString()! : "",
            verified.IssuedAt > now);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string safePath, object? body,
        string? installation, CancellationToken cancellationToken, string? pairingSecret = null)
    {
        // A request without a body hashes zero bytes, so GET signatures still cover a body hash.
        var content = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, Json);
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = new ByteArrayContent(content) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
        if (installation is not null)
        {
            // Unix seconds in invariant culture, so the signed timestamp is plain ASCII digits
            // such as "1700000000".
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            request.Headers.Add("X-Installation-Timestamp", timestamp);
            // The signed path is the escaped relative path with a leading "/", for example
            // "/v1/installations/abc/presence".
            request.Headers.Add("X-Installation-Signature", identity.Sign(Encoding.UTF8.GetBytes(
                $"{method.Method}\n/{path}\n{timestamp}\n{Base64Url.Encode(SHA256.HashData(content))}")));
        }
        if (pairingSecret is not null) request.Headers.Add("X-Pairing-Secret", pairingSecret);
        // Stage tells a failure before any response ("send") from one while reading the body
        // ("response").
        var stage = "send";
        try
        {
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            stage = "response";
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A recognised error code wins over the HTTP status.
                if (ErrorCode(text) is { } code) throw new ControlApiException(code);
                // Without an error code, this throws an HttpRequestException that carries the
                // status, and the catch below turns it into a ControlTransportException at stage
                // "response".
                response.EnsureSuccessStatusCode();
            }
            // Only the submit calls, which read nothing back, accept an empty body.
            if (text.Length == 0 && typeof(T) == typeof(JsonElement)) return default!;
            // A body of literal "null" is refused here.
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidOperationException("control_response_invalid");
        }
        // The caller's own cancellation stays a cancellation; a timeout or network failure is classified.
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            // ControlApiException is not matched by this filter, so it reaches the caller
            // unchanged.
            throw ControlTransportException.Classify(exception, origin, safePath, stage);
        }
    }

    /// <summary>
    /// Returns null for any body that is not a JSON object with a string "error", such as an HTML
    /// error page, an empty body or a JSON array.
    /// </summary>
    private static string? ErrorCode(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String ? error.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private sealed record ActivationResponse(string InstallationKey, string Status, DateTimeOffset? ServiceValidUntil = null, JsonElement? Profile = null);
}
