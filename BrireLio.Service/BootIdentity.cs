using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrireLio.Service;

internal static class BootIdentity {
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass, nint information, int length, out int returnLength);

    public static string Read() {
        // The 32-byte buffer is larger than the 16 bytes read back as a Guid. The finally block
        // frees it even when the query fails.
        nint buffer=Marshal.AllocHGlobal(32);
        try {
            // A nonzero status means failure. Throwing leaves each caller to decide how to treat
            // an unreadable boot ID.
            if(NtQuerySystemInformation(90, buffer, 32, out int _)!=0)
                throw new InvalidOperationException("trusted_time_unavailable");
            Guid boot=Marshal.PtrToStructure<Guid>(buffer);
            // Format "N" gives 32 lowercase hex digits with no hyphens, which keeps stored values
            // ordinally comparable.
            return boot.ToString("N");
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads the BootId value under
    /// HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters
    /// as an additional reboot marker.
    /// Returns <c>null</c> on any access failure or when the value is missing or of an unexpected type.
    /// </summary>
    public static string? ReadRebootMarker() {
        try {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
            // Casting to unsigned keeps a DWORD at eight hex digits (-1 becomes ffffffff) and a
            // QWORD at sixteen. Any other type yields null.
            return key?.GetValue("BootId") switch {
                int id  => ((uint)id).ToString("x8"),
                uint id => id.ToString("x8"),
                long id => ((ulong)id).ToString("x16"),
                _       => null,
            };
        } catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { return null; }
    }

    /// <summary>
    /// Returns <c>true</c> if either the registry-based reboot marker or the primary
    /// NtQuerySystemInformation boot ID indicates the system has rebooted.
    /// <para>
    /// Each marker pair is evaluated independently: if either marker mismatches its stored
    /// value, that is reboot evidence. The reboot markers are only compared when both are present;
    /// a missing previous boot ID is treated as no reboot.
    /// </para>
    /// </summary>
    internal static bool HasRebooted(string? previousBootId, string? currentBootId, string? previousRebootMarker, string? currentRebootMarker)
        => (previousRebootMarker is not null && currentRebootMarker is not null
                && !string.Equals(previousRebootMarker, currentRebootMarker, StringComparison.Ordinal))
           || (previousBootId is not null
                && !string.Equals(previousBootId, currentBootId, StringComparison.Ordinal));
}
