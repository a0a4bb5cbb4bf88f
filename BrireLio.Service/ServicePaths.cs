using System.IO;

namespace BrireLio.Service;

/// <summary>
/// Where the service keeps its files. BRIRELIO_DATA_ROOT and BRIRELIO_SETTINGS point them
/// elsewhere (a second instance, a test run).
/// </summary>
public static class ServicePaths
{
    /// <summary>
    /// Paths are rebuilt on every access, so a changed environment variable takes effect on the
    /// next read.
    /// </summary>
    public static string ProgramDataRoot => Environment.GetEnvironmentVariable("BRIRELIO_DATA_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrireLio");
    /// <summary>
    /// The settings default sits beside the executable, so BRIRELIO_DATA_ROOT does not move it.
    /// </summary>
    public static string Configuration => Environment.GetEnvironmentVariable("BRIRELIO_SETTINGS")
        ?? Path.Combine(AppContext.BaseDirectory, "brirelio.settings.json");
    /// <summary>
    /// The state file and the device key share the "state" folder under the data root.
    /// </summary>
    public static string StateFile => Path.Combine(ProgramDataRoot, "state", "service-state.bin");
    public static string DeviceKeyFile => Path.Combine(ProgramDataRoot, "state", "device-key.bin");
    public static string RoutingAssets => Path.Combine(ProgramDataRoot, "routing");
    public static string BundledGeoIp => Path.Combine(AppContext.BaseDirectory, "assets", "geoip.dat");
    public static string BundledGeoSite => Path.Combine(AppContext.BaseDirectory, "assets", "geosite.dat");
    public static string XrayExecutable => Path.Combine(AppContext.BaseDirectory, "xray",
        OperatingSystem.IsWindows() ? "xray.exe" : "xray");
}
