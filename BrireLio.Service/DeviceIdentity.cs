using System.Security.Cryptography;
using BrireLio.Core;

namespace BrireLio.Service;

/// <summary>
/// This installation's RSA key, created once and kept in ServicePaths.DeviceKeyFile under
/// ProtectedData (machine scope). It signs control requests and unwraps profile keys.
/// </summary>
public sealed class DeviceIdentity : IInstallationIdentity, IProfileKeyUnwrapper
{
    private static readonly byte[] Entropy = "BRIRELIO-DeviceKey-v1"u8.ToArray();
    private readonly RSA key;
    private readonly byte[] spki;

    public DeviceIdentity()
    {
        var path = ServicePaths.DeviceKeyFile;
        if (!File.Exists(path)) Create(path);
        // A key file that cannot be read is an error, not a reason to replace the identity.
        key = RSA.Create();
        var pkcs8 = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
        try { key.ImportPkcs8PrivateKey(pkcs8, out _); }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
        spki = key.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Writes a new key beside the file and moves it into place. When another instance got there
    /// first, its key stands and this one is dropped.
    /// </summary>
    private static void Create(string path)
    {
        using var created = RSA.Create(3072);
        var pkcs8 = created.ExportPkcs8PrivateKey();
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var protectedKey = ProtectedData.Protect(pkcs8, Entropy, DataProtectionScope.LocalMachine);
            using (FileStream temporary = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                temporary.Write(protectedKey);
                temporary.Flush(true);
            }
            try { File.Move(temporaryPath, path, false); }
            catch (IOException) when (File.Exists(path)) { File.Delete(temporaryPath); }
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    /// <summary>Base64url SubjectPublicKeyInfo of the key.</summary>
    public string PublicKey => Base64Url.Encode(spki);

    public (string peerId, string spki) EnsureIdentity() => (Base64Url.Encode(SHA256.HashData(spki)), PublicKey);

    /// <summary>RSA-PSS with SHA-256, base64url.</summary>
    public string Sign(ReadOnlySpan<byte> message)
    {
        lock (key) return Base64Url.Encode(key.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    public byte[] UnwrapProfileKey(byte[] wrappedKey)
    {
        lock (key) return key.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
    }
}
