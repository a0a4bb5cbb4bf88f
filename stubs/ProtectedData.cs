// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI) off Windows, compiled
// into the service only there. It really encrypts: AES-GCM under a random 256-bit machine key kept
// in its own file under the data root (readable by its owner only), with the caller's entropy as
// associated data. Both scopes use the machine key. Protected data is nonce (12) | tag (16) |
// ciphertext; Unprotect of tampered data, the wrong entropy or another machine key throws
// CryptographicException.
using System.IO;
using BrireLio.Service;
#pragma warning disable CA1416 // compiled only off Windows

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceBytes = 12, TagBytes = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var key = MachineKey();
        try
        {
            var output = new byte[NonceBytes + TagBytes + userData.Length];
            RandomNumberGenerator.Fill(output.AsSpan(0, NonceBytes));
            using AesGcm aes = new(key, TagBytes);
            aes.Encrypt(output.AsSpan(0, NonceBytes), userData, output.AsSpan(NonceBytes + TagBytes),
                output.AsSpan(NonceBytes, TagBytes), optionalEntropy);
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes) throw new CryptographicException("protected_data_invalid");
        var key = MachineKey();
        try
        {
            var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
            using AesGcm aes = new(key, TagBytes);
            aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
                encryptedData.AsSpan(NonceBytes, TagBytes), plain, optionalEntropy);
            return plain;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// The first caller on the machine creates the key; a racing process that loses the rename
    /// reads the winner's key instead.
    /// </summary>
    private static byte[] MachineKey()
    {
        var path = Path.Combine(ServicePaths.ProgramDataRoot, "state", "machine-protection.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
            var created = RandomNumberGenerator.GetBytes(32);
            try
            {
                using (FileStream stream = new(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite, Options = FileOptions.WriteThrough }))
                    stream.Write(created);
                File.Move(temporary, path, false);
            }
            catch (IOException) when (File.Exists(path)) { }
            finally
            {
                File.Delete(temporary);
                CryptographicOperations.ZeroMemory(created);
            }
        }
        var key = File.ReadAllBytes(path);
        return key.Length == 32 ? key : throw new CryptographicException("machine_key_invalid");
    }
}
