namespace MimeBex.Core.Models;

/// <summary>client.json: the client version on the server and the launcher it needs.</summary>
public sealed class ClientVersion
{
    public string Version { get; set; } = string.Empty;
    public string RequiredLauncherVersion { get; set; } = string.Empty;
}
