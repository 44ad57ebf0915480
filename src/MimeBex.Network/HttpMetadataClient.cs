using System.Net.Http.Json;
using System.Text.Json;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;

namespace MimeBex.Network;

/// <summary>Reads the update server's JSON resources under the base URL each call is given.</summary>
public sealed class HttpMetadataClient(HttpClient http) : IMetadataClient
{
    /// <summary>
    /// Reads the same launcher.json as GetLauncherVersionAsync, as a different type.
    /// </summary>
    public Task<LauncherConfig> GetLauncherConfigAsync(string updateBaseUrl, CancellationToken cancellationToken) =>
        GetAsync<LauncherConfig>(updateBaseUrl, "launcher.json", cancellationToken);

    public Task<ClientVersion> GetClientVersionAsync(string updateBaseUrl, CancellationToken cancellationToken) =>
        GetAsync<ClientVersion>(updateBaseUrl, "client.json", cancellationToken);

    public Task<Manifest> GetManifestAsync(string updateBaseUrl, CancellationToken cancellationToken) =>
        GetAsync<Manifest>(updateBaseUrl, "manifest.json", cancellationToken);

    public Task<LauncherVersion> GetLauncherVersionAsync(string updateBaseUrl, CancellationToken cancellationToken) =>
        GetAsync<LauncherVersion>(updateBaseUrl, "launcher.json", cancellationToken);

    public Task<NewsFeed> GetNewsAsync(string updateBaseUrl, CancellationToken cancellationToken) =>
        GetAsync<NewsFeed>(updateBaseUrl, "news.json", cancellationToken);

    private async Task<T> GetAsync<T>(string updateBaseUrl, string name, CancellationToken cancellationToken)
    {
        try
        {
            var uri = UpdateUri.Resolve(updateBaseUrl, name);
            // A JSON body of null becomes an error, so callers never receive null.
            return await http.GetFromJsonAsync<T>(uri, JsonDefaults.Options, cancellationToken).ConfigureAwait(false)
                ?? throw new JsonException("пустой ответ");
        }
        // A timeout surfaces as a cancellation that the caller did not ask for.
        catch (Exception ex) when (ex is HttpRequestException or JsonException or UriFormatException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // These failures all reach callers as InvalidOperationException naming the resource; a
            // cancellation the caller asked for passes through unchanged.
            throw new InvalidOperationException($"Сервер обновлений недоступен ({name}): {ex.Message}", ex);
        }
    }
}
