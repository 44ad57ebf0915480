// Stand-in for the servers the MimeBex launcher talks to: the update server (launcher.json,
// client.json, news.json, a computed manifest.json and the files under the content folder, with
// HTTP range requests), the tunnel registration API and the game server's two TCP ports.
// Usage: dotnet run --project stubs/server -- FULL_PATH_OF_THE_CONTENT_FOLDER (stubs/run.sh starts it).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var content = Path.GetFullPath(args.Length > 0 ? args[0] : "content");
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

JsonNode Read(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(content, name)))!;

(long Size, string Sha256) Describe(string path)
{
    if (!File.Exists(path)) return (0, string.Empty);
    using var stream = File.OpenRead(path);
    return (stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream)));
}

// The sizes and hashes of the WireGuard setup and of the launcher build come from the files served.
string Local(string? url) => Path.Combine(content, Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath.TrimStart('/') : "-");

app.MapGet("/launcher.json", () =>
{
    var launcher = Read("launcher.json");
    var (setupSize, setupHash) = Describe(Local((string?)launcher["tunnelSetupUrl"]));
    launcher["tunnelSetupSize"] = setupSize;
    launcher["tunnelSetupSha256"] = setupHash;
    var (size, hash) = Describe(Local((string?)launcher["url"]));
    launcher["size"] = size;
    launcher["sha256"] = hash;
    return Results.Text(launcher.ToJsonString(), "application/json");
});

app.MapGet("/manifest.json", () =>
{
    var client = Path.Combine(content, "client");
    var files = new JsonArray();
    foreach (var file in Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).Order())
    {
        var (size, hash) = Describe(file);
        files.Add(new JsonObject
        {
            ["path"] = Path.GetRelativePath(client, file).Replace('\\', '/'),
            ["size"] = size,
            ["sha256"] = hash,
            ["critical"] = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase),
        });
    }
    var manifest = new JsonObject { ["version"] = (string?)Read("client.json")["version"], ["files"] = files };
    return Results.Text(manifest.ToJsonString(), "application/json");
});

// The tunnel server's own key pair, made once with Debian's wg; each client key gets its own address.
var serverKey = Wg("genkey", null);
var serverPublicKey = Wg("pubkey", serverKey);
var addresses = new Dictionary<string, int>();
app.MapPost("/api/tunnel/register", (RegisterRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.PublicKey)) return Results.BadRequest();
    int number;
    lock (addresses)
    {
        if (!addresses.TryGetValue(request.PublicKey, out number))
            addresses[request.PublicKey] = number = addresses.Count + 2;
    }
    return Results.Json(new
    {
        address = $"10.66.0.{number}/32",
        serverPublicKey,
        endpoint = "127.0.0.1:51820",
        allowedIps = "10.66.0.0/24",
        keepalive = 25,
        mtu = 1420,
    });
});

// Client files go out at about 4 MB/s, as from a distant server, so that an install can be
// watched and cancelled.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/client")) context.Response.Body = new SlowStream(context.Response.Body);
    await next();
});
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(content), ServeUnknownFileTypes = true });

// The game server: both ports accept a connection and close it.
var game = Read("launcher.json");
foreach (var port in new[] { (int)game["directPort"]!, (int)game["tunnelPort"]! })
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    _ = Task.Run(async () =>
    {
        while (true) (await listener.AcceptTcpClientAsync()).Dispose();
    });
}

app.Run();

static string Wg(string command, string? input)
{
    var start = new ProcessStartInfo("wg", command) { RedirectStandardInput = true, RedirectStandardOutput = true };
    using var process = Process.Start(start)!;
    if (input is not null) process.StandardInput.WriteLine(input);
    process.StandardInput.Close();
    var output = process.StandardOutput.ReadToEnd().Trim();
    process.WaitForExit();
    return output;
}

record RegisterRequest(string? PublicKey);

sealed class SlowStream(Stream inner) : Stream
{
    private const int Chunk = 65536;

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        for (var i = 0; i < buffer.Length; i += Chunk)
        {
            await inner.WriteAsync(buffer[i..Math.Min(i + Chunk, buffer.Length)], cancellationToken);
            await Task.Delay(16, cancellationToken);
        }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override void Flush() => inner.Flush();
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
