/*
 * Hosts an in-memory HTTP server on a loopback port for the tests, plus helpers that write config,
 * manifest and version JSON into it. Tests put bytes into Files by path, and a background loop
 * serves them one request at a time. The loop honours an open-ended Range header and records its
 * start. The assembly attribute runs tests one after another, and the module initializer points
 * XDG_DATA_HOME at a temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using MimeBex.Network;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimeBex.Tests;

/// <summary>An HTTP listener of the tests' own on 127.0.0.1, serving files from memory with range requests.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer()
    {
        // HttpListener prefixes must end in a slash. The port comes from FreePort, which released
        // it just before.
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public Dictionary<string, byte[]> Files { get; } = [];
    /// <summary>
    /// Null until a Range header arrives, then it holds the start of the last ranged request and is
    /// never reset.
    /// </summary>
    public long? LastRangeStart { get; private set; }

    /// <summary>A pause after every 64 KB sent, so that a download can be cancelled midway.</summary>
    public TimeSpan Throttle { get; set; }

    /// <summary>A launcher.config.json that points at this server.</summary>
    public string LocalConfigFile()
    {
        // Each call makes a new temporary folder, so configs from different calls never share a
        // file.
        var file = Path.Combine(Directory.CreateTempSubdirectory("mimebex-config").FullName, "launcher.config.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new LauncherConfig { UpdateBaseUrl = BaseUrl }, JsonDefaults.Options));
        return file;
    }

    /// <summary>Serves the config as launcher.json and returns the provider refreshed from it.</summary>
    public async Task<IConfigProvider> ConfigAsync(LauncherConfig served)
    {
        // Served first, so launcher.json is already in Files when RefreshAsync runs.
        Json("launcher.json", served);
        IConfigProvider provider = new ServerConfigProvider(new HttpMetadataClient(new HttpClient()), LocalConfigFile());
        await provider.RefreshAsync();
        return provider;
    }

    /// <summary>The data folder of every test is a temporary one, never the user's own.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mimebex-tests").FullName);

    public static int FreePort()
    {
        // Binding port 0 makes the OS choose a free port, and stopping releases it for the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Json(string path, object value) => Files[path] = JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options);

    /// <summary>
    /// Serves the client files under client/ and a manifest.json of every file there, those set
    /// before included; .exe files are critical.
    /// </summary>
    public void Client(string version, Dictionary<string, string> files)
    {
        foreach (var (path, text) in files)
            Files["client/" + path] = System.Text.Encoding.UTF8.GetBytes(text);
        var manifest = new Manifest { Version = version };
        // Covers every client/ entry, including ones set by earlier calls. For example,
        // client/bin/game.exe becomes path bin/game.exe and is marked critical.
        foreach (var (key, bytes) in Files.Where(f => f.Key.StartsWith("client/")))
        {
            var path = key["client/".Length..];
            manifest.Files.Add(new ManifestFile { Path = path, Size = bytes.Length, Sha256 = Hash(bytes), Critical = path.EndsWith(".exe") });
        }
        Json("manifest.json", manifest);
        Json("client.json", new ClientVersion { Version = version, RequiredLauncherVersion = AppInfo.Version.ToString() });
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 digest, 64 characters.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending wait throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            var response = context.Response;
            // The key is the URL path without its leading slash, so /client/a.txt looks up
            // client/a.txt. Unknown paths get an empty 404.
            if (!Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
            {
                response.StatusCode = 404;
                response.Close();
                continue;
            }
            long start = 0;
            var range = context.Request.Headers["Range"];
            if (range is not null && range.StartsWith("bytes="))
            {
                // For bytes=100000-, the slice after the six-character prefix, minus the dash,
                // parses to 100000. With a 300,000-byte body this sends 206 and bytes
                // 100000-299999/300000.
                LastRangeStart = start = long.Parse(range[6..].TrimEnd('-'));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
            }
            response.ContentLength64 = body.Length - start;
            try
            {
                for (var at = (int)start; at < body.Length; at += 65536)
                {
                    await response.OutputStream.WriteAsync(body.AsMemory(at, Math.Min(65536, body.Length - at)));
                    // Throttle defaults to zero, so the delay only slows sending once a test sets
                    // it.
                    await Task.Delay(Throttle);
                }
            }
            catch (Exception) { }
            response.Close();
        }
    }

    /// <summary>
    /// Closing stops the listener, so IsListening turns false and the pending wait in ServeAsync
    /// throws.
    /// </summary>
    public void Dispose() => _listener.Close();
}
