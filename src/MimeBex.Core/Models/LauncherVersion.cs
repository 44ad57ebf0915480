namespace MimeBex.Core.Models;

/// <summary>The newest launcher build, read from launcher.json: a zip at Url with its size and SHA-256.</summary>
public sealed class LauncherVersion
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
}
