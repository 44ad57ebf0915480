using System.Text.Json;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;

namespace MimeBex.Network;

/// <summary>
/// Starts from the config file shipped beside the launcher and takes the rest from the update
/// server's launcher.json; the local UpdateBaseUrl is kept, so the server cannot move the launcher
/// to another server.
/// </summary>
public sealed class ServerConfigProvider(IMetadataClient metadata, string localConfigFile) : IConfigProvider
{
    public LauncherConfig Current { get; private set; } =
        JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(localConfigFile), JsonDefaults.Options) ?? new LauncherConfig();

    public async Task<LauncherConfig> RefreshAsync(CancellationToken cancellationToken)
    {
        var remote = await metadata.GetLauncherConfigAsync(Current.UpdateBaseUrl, cancellationToken).ConfigureAwait(false);
        remote.UpdateBaseUrl = Current.UpdateBaseUrl;
        Current = remote;
        return remote;
    }
}
