namespace MimeBex.Core;

/// <summary>
/// The launcher's own files, all under LocalApplicationData/MimeBex. The root is read on each
/// call, so it follows the environment the process runs in.
/// </summary>
public static class LauncherPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MimeBex");

    public static string StateFile => Path.Combine(Root, "state.json");
    public static string CacheDirectory => Path.Combine(Root, "cache");
    public static string LogDirectory => Path.Combine(Root, "logs");
    public static string UpdateDirectory => Path.Combine(Root, "update");
    public static string TunnelKeyFile => Path.Combine(Root, "tunnel.key");

    /// <summary>WireGuard names a tunnel after its config file, so this name must stay mu-jalneto.</summary>
    public static string TunnelConfigFile => Path.Combine(Root, "mu-jalneto.conf");

    /// <summary>Creates the root and every folder under it.</summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(CacheDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(UpdateDirectory);
    }

    /// <summary>
    /// Expands environment variables in a configured install path; a relative path is taken under
    /// LocalApplicationData.
    /// </summary>
    public static string ResolveInstallPath(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);
        return Path.GetFullPath(expanded,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }
}
