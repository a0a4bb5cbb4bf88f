/*
 * Turns a signed, encrypted profile envelope into a VerifiedProfile. It checks the claims,
 * sequence order and freshness, then the Ed25519 signature. Only after that does it unwrap the
 * profile key through the supplied unwrapper and decrypt the payload with AES-GCM.
 * ProfileRefreshSchedule uses the issuance and deadline times to choose when the next refresh is
 * due.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BrireLio.Core;

/// <summary>A profile that has already passed all offline authenticity and binding checks.</summary>
public sealed record VerifiedProfile(
    string PayloadJson,
    long Sequence,
    DateTimeOffset IssuedAt,
    DateTimeOffset ServiceValidUntil,
    DateTimeOffset ExpiresAt);

/// <summary>Pure signed-envelope processor; it does not persist or connect.</summary>
public static class ProfileEnvelopeProcessor
{
    // Clock-skew allowance that still prevents arbitrary future issuance.
    private static readonly TimeSpan MaximumFutureIssuedAtSkew = TimeSpan.FromMinutes(2);

    public static VerifiedProfile VerifyAndDecrypt(
        JsonElement envelope,
        string expectedInstallation,
        long highestSequence,
        DateTimeOffset effectiveNow,
        IReadOnlyDictionary<string, byte[]> trustedSigners,
        IProfileKeyUnwrapper keyUnwrapper)
    {
        var claims = envelope.GetProperty("claims");
        var encryption = envelope.GetProperty("encryption");
        if (claims.GetProperty("schema").GetString() != "mir-profile-envelope/v1"
            || claims.GetProperty("installation_key").GetString() != expectedInstallation)
            throw new InvalidOperationException("profile_claims_invalid");

        var sequence = claims.GetProperty("sequence").GetInt64();
        var issuedAt = claims.GetProperty("issued_at").GetDateTimeOffset().ToUniversalTime();
        var expiresAt = claims.GetProperty("expires_at").GetDateTimeOffset().ToUniversalTime();
        var serviceValidUntil = claims.GetProperty("service_valid_until").GetDateTimeOffset().ToUniversalTime();
        var now = effectiveNow.ToUniversalTime();
        // The sequence must be strictly greater than the highest one already accepted, so replayed
        // or older envelopes fail. Issuance may be at most two minutes ahead, and expiry must
        // still lie in the future.
        if (sequence <= highestSequence || issuedAt > now + MaximumFutureIssuedAtSkew || expiresAt <= now)
            throw new InvalidOperationException("profile_time_or_sequence_invalid");

        var keyId = claims.GetProperty("key_id").GetString() ?? string.Empty;
        // Ed25519 public keys are 32 bytes, so a trusted entry of any other length is treated as
        // unknown.
        if (!trustedSigners.TryGetValue(keyId, out var publicKey) || publicKey.Length != Ed25519PublicKeyParameters.KeySize)
            throw new InvalidOperationException("profile_signer_unknown");
        // Only claims and encryption are signed. A new object holding just these two is built and
        // canonicalised, so the signature field and any other envelope members are outside the
        // signed bytes.
        var signableJson = $"{{\"claims\":{claims.GetRawText()},\"encryption\":{encryption.GetRawText()}}}";
        using var parsedSignable = JsonDocument.Parse(signableJson);
        var signableBytes = CanonicalJson.Canonicalize(parsedSignable.RootElement);
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(signableBytes, 0, signableBytes.Length);
        if (!verifier.VerifySignature(Base64Url.Decode(envelope.GetProperty("signature").GetString() ?? string.Empty)))
            throw new InvalidOperationException("profile_signature_invalid");

        if (encryption.GetProperty("algorithm").GetString() != "RSA-OAEP-SHA256+A256GCM")
            throw new InvalidOperationException("profile_encryption_unsupported");
        var profileKey = keyUnwrapper.UnwrapProfileKey(Base64Url.Decode(encryption.GetProperty("encrypted_key").GetString() ?? string.Empty));
        if (profileKey.Length != 32)
            throw new InvalidOperationException("profile_key_invalid");

        var combined = Base64Url.Decode(encryption.GetProperty("ciphertext").GetString() ?? string.Empty);
        // The last 16 bytes are the GCM tag, and at least one ciphertext byte must come before it.
        if (combined.Length < AesGcm.TagByteSizes.MaxSize + 1) throw new InvalidOperationException("profile_ciphertext_invalid");
        var ciphertext = combined.AsSpan(0, combined.Length - AesGcm.TagByteSizes.MaxSize);
        var tag = combined.AsSpan(combined.Length - AesGcm.TagByteSizes.MaxSize);
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(profileKey, tag.Length);
        // The canonical claims are the associated data. Ciphertext placed in an envelope with
        // different claims therefore fails tag verification, and Decrypt throws.
        aes.Decrypt(Base64Url.Decode(encryption.GetProperty("nonce").GetString() ?? string.Empty),
            ciphertext, tag, plaintext, CanonicalJson.Canonicalize(claims));
        using var payload = JsonDocument.Parse(plaintext, new JsonDocumentOptions { MaxDepth = 32 });
        if (payload.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("profile_payload_invalid");
        return new VerifiedProfile(payload.RootElement.GetRawText(), sequence, issuedAt, serviceValidUntil, expiresAt);
    }
}

public static class ProfileRefreshSchedule
{
    /// <summary>Deterministic fixed-origin stagger, refreshing thirty seconds before the earliest deadline and never earlier than five seconds after issuance.</summary>
    public static DateTimeOffset NextDue(
        DateTimeOffset issuedAt,
        DateTimeOffset validUntil,
        IEnumerable<DateTimeOffset?> routeDeadlines,
        string installationKey)
    {
        // The stagger is the first SHA-256 byte of the installation key modulo 31, giving 0 to 30
        // seconds. The normal refresh therefore lands 90 to 120 seconds after issuance and stays
        // fixed per installation.
        var stagger = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(installationKey))[0] % 31;
        var normalRefresh = issuedAt.AddSeconds(90 + stagger);
        // Null route deadlines are skipped and validUntil is always appended, so Min never sees an
        // empty sequence.
        var earliestDeadline = routeDeadlines.Where(value => value != null).Select(value => value!.Value).Append(validUntil).Min();
        var earliestRefresh = issuedAt.AddSeconds(5);
        // Example: issued at T with a stagger of 12, the normal refresh is T+102. If validUntil is
        // T+100, the result is T+70. If the earliest deadline is T+20, the result is T+5.
        if (earliestDeadline <= earliestRefresh.AddSeconds(30)) return earliestRefresh;
        var latestSafeRefresh = earliestDeadline.AddSeconds(-30);
        if (latestSafeRefresh < normalRefresh) normalRefresh = latestSafeRefresh;
        return normalRefresh < earliestRefresh ? earliestRefresh : normalRefresh;
    }
}
