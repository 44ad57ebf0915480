/*
 * Declares the asynchronous fetches of update metadata from the server: launcher configuration,
 * client version, file manifest, launcher version and news feed.
 */
using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Загрузка метаданных обновлений с сервера: launcher.json, client.json, manifest.json,
/// news.json.</summary>
public interface IMetadataClient
{
    /// <summary>
    /// Each method takes the update base URL on every call, so the interface itself keeps no server
    /// address.
    /// </summary>
    Task<LauncherConfig> GetLauncherConfigAsync(string updateBaseUrl, CancellationToken cancellationToken = default);
    Task<ClientVersion> GetClientVersionAsync(string updateBaseUrl, CancellationToken cancellationToken = default);
    Task<Manifest> GetManifestAsync(string updateBaseUrl, CancellationToken cancellationToken = default);
    Task<LauncherVersion> GetLauncherVersionAsync(string updateBaseUrl, CancellationToken cancellationToken = default);
    Task<NewsFeed> GetNewsAsync(string updateBaseUrl, CancellationToken cancellationToken = default);
}
