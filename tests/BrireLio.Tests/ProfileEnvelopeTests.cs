/*
 * Tests ProfileEnvelopeProcessor, ProfileRefreshSchedule and CanonicalJson with fixed inputs at
 * the instant Now. Each envelope case breaks one check and expects its code. The key unwrapper
 * throws if it is ever called, so every case must be refused before decryption. The canonical JSON
 * cases compare exact output bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrireLio.Core;
using Org.BouncyCastle.Crypto.Parameters;

namespace BrireLio.Tests;

public class ProfileEnvelopeTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private sealed class NoUnwrap : IProfileKeyUnwrapper
    {
        public byte[] UnwrapProfileKey(byte[] wrappedKey) => throw new InvalidOperationException("unwrap_not_expected");
    }

    /// <summary>Random bytes that decode as a curve point; no private key is known for them.</summary>
    private static byte[] UnrelatedPublicKey()
    {
        // Loops until 32 random bytes are accepted as an Ed25519 public key, discarding any that
        // are not.
        while (true)
        {
            var key = RandomNumberGenerator.GetBytes(32);
            try { _ = new Ed25519PublicKeyParameters(key); return key; }
            catch (ArgumentException) { }
        }
    }

    /// <summary>
    /// The processor is called for inst-1 with 4 as the last accepted sequence and with signers k1
    /// and short. So sequence 4 is not new, an issue time 3 minutes ahead fails while 1 minute
    /// ahead passes on to the signature check, and expiry at Now fails. The key id k2 is unknown,
    /// and the 31-byte short key is refused as a signer. Only the last case reaches the signature,
    /// and the random bytes fail against k1.
    /// </summary>
    [Theory]
    [InlineData("mir-profile-envelope/v2", "inst-1", 5, 0, 60, "k1", "profile_claims_invalid")]
    [InlineData("mir-profile-envelope/v1", "inst-2", 5, 0, 60, "k1", "profile_claims_invalid")]
    [InlineData("mir-profile-envelope/v1", "inst-1", 4, 0, 60, "k1", "profile_time_or_sequence_invalid")]
    [InlineData("mir-profile-envelope/v1", "inst-1", 5, 3, 60, "k1", "profile_time_or_sequence_invalid")]
    [InlineData("mir-profile-envelope/v1", "inst-1", 5, -60, 0, "k1", "profile_time_or_sequence_invalid")]
    [InlineData("mir-profile-envelope/v1", "inst-1", 5, 0, 60, "k2", "profile_signer_unknown")]
    [InlineData("mir-profile-envelope/v1", "inst-1", 5, 0, 60, "short", "profile_signer_unknown")]
    [InlineData("mir-profile-envelope/v1", "inst-1", 5, 1, 60, "k1", "profile_signature_invalid")]
    public void VerifyAndDecryptRefusesUntrustedEnvelopes(string schema, string installation, long sequence,
        int issuedMinutes, int expiresMinutes, string keyId, string code)
    {
        var json = $$"""
            {"claims":{"schema":"{{schema}}","installation_key":"{{installation}}","sequence":{{sequence}},
              "issued_at":"{{Now.AddMinutes(issuedMinutes):O}}","expires_at":"{{Now.AddMinutes(expiresMinutes):O}}",
              "service_valid_until":"{{Now.AddDays(30):O}}","key_id":"{{keyId}}"},
             "encryption":{"algorithm":"RSA-OAEP-SHA256+A256GCM","encrypted_key":"AAAA","nonce":"AAAA","ciphertext":"AAAA"},
             "signature":"{{Base64Url.Encode(RandomNumberGenerator.GetBytes(64))}}"}
            """;
        using var envelope = JsonDocument.Parse(json);
        var signers = new Dictionary<string, byte[]> { ["k1"] = UnrelatedPublicKey(), ["short"] = new byte[31] };
        var error = Assert.Throws<InvalidOperationException>(() => ProfileEnvelopeProcessor.VerifyAndDecrypt(
            envelope.RootElement, "inst-1", 4, Now, signers, new NoUnwrap()));
        Assert.Equal(code, error.Message);
    }

    [Fact]
    public void RefreshComesBeforeTheEarliestDeadline()
    {
        var deadline = (int seconds) => (DateTimeOffset?)Now.AddSeconds(seconds);
        // A null deadline is skipped. With the earliest deadline an hour away, the refresh is due
        // 90 to 120 seconds from now; with 60 seconds left it is due at 30, and with expiry 20
        // seconds away and no deadlines it is due at 5.
        var normal = ProfileRefreshSchedule.NextDue(Now, Now.AddHours(1), [null, deadline(3600)], "inst-1");
        Assert.InRange(normal, Now.AddSeconds(90), Now.AddSeconds(120));
        Assert.Equal(Now.AddSeconds(30), ProfileRefreshSchedule.NextDue(Now, Now.AddHours(1), [deadline(60)], "inst-1"));
        Assert.Equal(Now.AddSeconds(5), ProfileRefreshSchedule.NextDue(Now, Now.AddSeconds(20), [], "inst-1"));
    }

    [Fact]
    public void CanonicalJsonSortsKeysOrdinallyAndDropsWhitespace()
    {
        // Keys sort by UTF-16 code unit, so B comes before a and b. Number tokens keep their
        // written form, such as 2.50, -0 and 1E3, and all whitespace is dropped.
        using var document = JsonDocument.Parse("""
            { "b" : 1, "a" : { "d" : [ 1, 2.50, -0, 1E3 ], "c" : null }, "B" : true, "\uE000": 0, "😀": 0 }
            """);
        // UTF-16 order puts the surrogate pair (D83D) before U+E000.
        Assert.Equal("{\"B\":true,\"a\":{\"c\":null,\"d\":[1,2.50,-0,1E3]},\"b\":1,\"😀\":0,\"\uE000\":0}",
            Encoding.UTF8.GetString(CanonicalJson.Canonicalize(document.RootElement)));
    }

    [Fact]
    public void CanonicalJsonEscapesOnlyWhatJsonRequires()
    {
        using var document = JsonDocument.Parse("""["\u00e9\/<>&'", "q\"b\\n\n\t\u0001\u001f"]""");
        Assert.Equal("[\"é/<>&'\",\"q\\\"b\\\\n\\n\\t\\u0001\\u001f\"]",
            Encoding.UTF8.GetString(CanonicalJson.Canonicalize(document.RootElement)));
    }
}
