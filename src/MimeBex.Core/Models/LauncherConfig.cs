namespace MimeBex.Core.Models;

/// <summary>
/// The launcher's public config: read from launcher.config.json beside the executable, then
/// replaced by the update server's launcher.json, except UpdateBaseUrl, which stays local.
/// </summary>
public sealed class LauncherConfig
{
    public string UpdateBaseUrl { get; set; } = string.Empty;
    public string ProductName { get; set; } = "MU JALNETO BY";
    public string WebsiteUrl { get; set; } = string.Empty;
    public string DefaultInstallPath { get; set; } = "MuJalneto";
    public string DirectHost { get; set; } = string.Empty;
    public int DirectPort { get; set; }
    public bool TunnelEnabled { get; set; }
    public string TunnelHost { get; set; } = string.Empty;
    public int TunnelPort { get; set; }
    public string TunnelApiUrl { get; set; } = string.Empty;
    public string TunnelSetupUrl { get; set; } = string.Empty;
    public long TunnelSetupSize { get; set; }
    public string TunnelSetupSha256 { get; set; } = string.Empty;
}
