using System.Text.Json;

namespace BrireLio.Service;

/// <summary>
/// The shipped settings: the control server's origin and the key that signs profiles
/// (ProfileSigningPublicKey is the base64 of the 32-byte Ed25519 key).
/// </summary>
public sealed record ClientConfiguration(Uri ControlOrigin, string ProfileSigningKeyId, string ProfileSigningPublicKey)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    public static ClientConfiguration Load(string path) =>
        JsonSerializer.Deserialize<ClientConfiguration>(File.ReadAllBytes(path), Options)
            ?? throw new InvalidOperationException("configuration_invalid");
}
