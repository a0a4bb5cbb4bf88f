using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BrireLio.Core;
using BrireLio.Service;
using BrireLio.Stubs;

namespace BrireLio.Tests;

public class ControlApiTests
{
    /// <summary>
    /// One device identity is shared by all tests and created on first use; the device-key test
    /// compares a second load against it.
    /// </summary>
    private static readonly Lazy<DeviceIdentity> Identity = new(() => new DeviceIdentity());

    /// <summary>
    /// Classifies a failure as if it happened sending to port 9 on loopback at the activation
    /// route, so the host and path in each result are fixed.
    /// </summary>
    private static ControlTransportException Transport(Exception error) =>
        ControlTransportException.Classify(error, new Uri("http://127.0.0.1:9/"), "/v1/activations", "send");

    private static Uri FreeOrigin()
    {
        // Port 0 makes the operating system choose an unused port; after Stop nothing listens
        // there, so a connection to it is refused unless a test starts a server on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    [Fact]
    public void TransportFailuresGetStableCodes()
    {
        // A refused connection counts as unreachable and retryable, and the host comes from the
        // origin rather than from the message.
        var refused = Transport(new HttpRequestException("refused", new SocketException((int)SocketError.ConnectionRefused)));
        Assert.Equal(("control_plane_unreachable", true, "127.0.0.1"), (refused.Code, refused.Retryable, refused.Host));
        // A TaskCanceledException with no socket error inside counts as a timeout.
        Assert.Equal("control_plane_timeout", Transport(new TaskCanceledException("timeout")).Code);
        // A blocked socket reports as denied even when the request was also cancelled, and is not retried.
        var denied = Transport(new OperationCanceledException("blocked", new SocketException((int)SocketError.AccessDenied)));
        Assert.Equal(("control_plane_socket_access_denied", false), (denied.Code, denied.Retryable));
        // An HTTP status carried in the exception still maps to unreachable, but the status itself
        // is kept.
        var status = Transport(new HttpRequestException("gateway", null, HttpStatusCode.BadGateway));
        Assert.Equal(("control_plane_unreachable", HttpStatusCode.BadGateway), (status.Code, status.HttpStatus));
    }

    [Fact]
    public void ClientFailuresClassifyToSafeCodes()
    {
        // Recognised codes pass through from server refusals, transport errors and the client's
        // own checks; in the cases below, free text, markup and an IOException message are all
        // replaced by the fallback.
        Assert.Equal("session_not_found", ClientControlException.Classify(new ControlApiException("session_not_found"), "fallback"));
        Assert.Equal("control_plane_timeout", ClientControlException.Classify(Transport(new TaskCanceledException()), "fallback"));
        Assert.Equal("profile_unavailable", ClientControlException.Classify(new InvalidOperationException("profile_unavailable"), "fallback"));
        Assert.Equal("fallback", ClientControlException.Classify(new InvalidOperationException("Sequence contains no elements"), "fallback"));
        Assert.Equal("fallback", ClientControlException.Classify(new ControlApiException("<script>"), "fallback"));
        Assert.Equal("fallback", ClientControlException.Classify(new IOException("disk_full"), "fallback"));
    }

    [Fact]
    public async Task ServerRefusalsBecomeControlApiExceptions()
    {
        var origin = FreeOrigin();
        using var server = new ControlServer(origin.ToString());
        server.Start();
        using var api = new ControlApiClient(origin, Identity.Value);
        var activation = await Assert.ThrowsAsync<ControlApiException>(
            () => api.ActivateAsync("unknown-token", Identity.Value.PublicKey, default));
        Assert.Equal("session_not_found", activation.Code);
        var profile = await Assert.ThrowsAsync<ControlApiException>(() => api.GetProfileAsync("installation-1", default));
        Assert.Equal("installation_not_found", profile.Code);
    }

    [Fact]
    public async Task ProfileNotSignedByTheShippedSignerIsRefused()
    {
        var origin = FreeOrigin();
        using var listener = new HttpListener { Prefixes = { origin.ToString() } };
        listener.Start();
        var now = DateTimeOffset.UtcNow;
        // The claims fit the requested installation and the current time, so the random 64-byte
        // signature is the check left to fail; the "AAAA" encryption fields are never reached.
        var envelope = Encoding.UTF8.GetBytes($$"""
            {"claims":{"schema":"mir-profile-envelope/v1","installation_key":"inst-1","sequence":1,"issued_at":"{{now:O}}",
              "expires_at":"{{now.AddHours(1):O}}","service_valid_until":"{{now.AddDays(30):O}}","key_id":"profile-signing-1"},
             "encryption":{"algorithm":"RSA-OAEP-SHA256+A256GCM","encrypted_key":"AAAA","nonce":"AAAA","ciphertext":"AAAA"},
             "signature":"{{Base64Url.Encode(RandomNumberGenerator.GetBytes(64))}}"}
            """);
        // Serves exactly one request with the envelope, then closes the response.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.OutputStream.Write(envelope);
            context.Response.Close();
        });
        using var api = new ControlApiClient(origin, Identity.Value);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetProfileAsync("inst-1", default));
        Assert.Equal("profile_signature_invalid", error.Message);
    }

    [Fact]
    public async Task FailureBeforeAResponseIsATransportError()
    {
        using var api = new ControlApiClient(FreeOrigin(), Identity.Value);
        var error = await Assert.ThrowsAsync<ControlTransportException>(() => api.ActivateAsync("secret-token", "key", default));
        // The reported path is the route, never the token.
        Assert.Equal(("control_plane_unreachable", "/v1/activations"), (error.Code, error.Path));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // The caller's own cancellation stays a cancellation, not a transport failure.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.ActivateAsync("secret-token", "key", cancelled.Token));
    }

    [Fact]
    public void DeviceKeyIsKeptAndServesSigningAndUnwrapping()
    {
        // A second instance loads the same key rather than creating a new one.
        var reloaded = new DeviceIdentity();
        Assert.Equal(Identity.Value.PublicKey, reloaded.PublicKey);
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Base64Url.Decode(reloaded.PublicKey), out _);
        var profileKey = RandomNumberGenerator.GetBytes(32);
        // A key wrapped with RSA-OAEP-SHA256 under the exported public key unwraps back to the
        // same 32 bytes.
        Assert.Equal(profileKey, reloaded.UnwrapProfileKey(rsa.Encrypt(profileKey, RSAEncryptionPadding.OaepSHA256)));
        // Sign returns a base64url RSA-PSS signature over SHA-256 that the exported public key
        // verifies.
        Assert.True(rsa.VerifyData("message"u8, Base64Url.Decode(Identity.Value.Sign("message"u8)),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }
}
