// Stand-in for Microsoft.Win32.Registry / RegistryKey off Windows, compiled into the service only
// there. It has just what BootIdentity.ReadRebootMarker calls and answers as a machine without
// that key would: OpenSubKey returns null, so the reboot marker reads as missing.
namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey LocalMachine { get; } = new();
}

internal sealed class RegistryKey : IDisposable
{
    public RegistryKey? OpenSubKey(string name) => null;

    public object? GetValue(string name) => null;

    public void Dispose()
    {
    }
}
