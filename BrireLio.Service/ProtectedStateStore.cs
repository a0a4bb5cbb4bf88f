using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrireLio.Service;

/// <summary>
/// The service's state file, protected for the machine and replaced whole through a ".new" file,
/// as ClientDiagnostics keeps its own.
/// </summary>
public sealed class ProtectedStateStore
{
    static readonly byte[] Entropy = "BRIRELIO-State-v1"u8.ToArray();
    readonly object sync = new();
    readonly string path = ServicePaths.StateFile;

    /// <summary>Null when nothing was saved yet; a file that cannot be decrypted or parsed throws.</summary>
    public ServicePersistentState? Load()
    {
        if (!File.Exists(path)) return null;
        byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
        try { return JsonSerializer.Deserialize<ServicePersistentState>(raw) ?? throw new JsonException(); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    public void Save(ServicePersistentState state)
    {
        lock (sync) {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); byte[] raw = JsonSerializer.SerializeToUtf8Bytes(state);
            try {
                byte[] protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.LocalMachine);
                using (FileStream temporary = new(path + ".new", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { temporary.Write(protectedBytes); temporary.Flush(true); }
                File.Move(path + ".new", path, true);
            } finally { CryptographicOperations.ZeroMemory(raw); }
        }
    }
}
