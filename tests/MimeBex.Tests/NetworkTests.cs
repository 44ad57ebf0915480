/*
 * Runs the HTTP downloader and the TCP connection probe against a TestServer on loopback. The
 * tests cover three cases: resuming from a .part file, rejecting a hash mismatch, and Auto mode
 * picking the tunnel when the direct port refuses. Each test gets a fresh instance, so it has its
 * own server and its own temporary download folder, and Dispose closes only the server.
 */
using System.Net;
using System.Net.Sockets;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using MimeBex.Network;
using Microsoft.Extensions.Logging.Abstractions;

namespace MimeBex.Tests;

public sealed class NetworkTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("mimebex-download").FullName;
    private readonly IFileDownloader _downloader = new HttpFileDownloader(new HttpClient(), NullLogger<HttpFileDownloader>.Instance);

    [Fact]
    public async Task DownloadContinuesFromItsPartFile()
    {
        // The byte cast wraps i * 7 modulo 256, so the content varies along the file. 300,000
        // bytes is five 64 KB server chunks, and four after the resume point.
        var bytes = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        _server.Files["big.bin"] = bytes;
        var path = Path.Combine(_folder, "big.bin");
        // The first 100,000 bytes sit in the .part file, so a resume should ask for bytes=100000-.
        await File.WriteAllBytesAsync(path + ".part", bytes[..100_000]);

        await _downloader.DownloadAsync(Request(path, bytes), null, CancellationToken.None);

        // The recorded range start shows the downloader sent a Range header matching the .part
        // length.
        Assert.Equal(100_000, _server.LastRangeStart);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(path));
        Assert.False(File.Exists(path + ".part"));
    }

    [Fact]
    public async Task HashMismatchLeavesNeitherFileNorPart()
    {
        _server.Files["bad.bin"] = [1, 2, 3];
        var path = Path.Combine(_folder, "bad.bin");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _downloader.DownloadAsync(Request(path, [1, 2, 4]), null, CancellationToken.None));

        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + ".part"));
    }

    [Fact]
    public async Task AutoFallsBackToTheTunnelWhenTheDirectPortIsClosed()
    {
        // Port 0 lets the OS pick a port, and this open listener accepts the probe's connect on
        // the tunnel side.
        var tunnel = new TcpListener(IPAddress.Loopback, 0);
        tunnel.Start();
        var config = await _server.ConfigAsync(new LauncherConfig
        {
            DirectHost = "127.0.0.1", DirectPort = TestServer.FreePort(), TunnelEnabled = true,
            TunnelHost = "127.0.0.1", TunnelPort = ((IPEndPoint)tunnel.LocalEndpoint).Port,
        });
        IConnectionProbe probe = new TcpConnectionProbe(config);

        var route = await probe.SelectAsync(ConnectionMode.Auto);
        tunnel.Stop();

        Assert.Equal((ConnectionMode.Tunnel, config.Current.TunnelPort, true), (route.Mode, route.Port, route.Reachable));
    }

    private DownloadRequest Request(string path, byte[] expected) =>
        new(UpdateUri.Resolve(_server.BaseUrl, Path.GetFileName(path)), path, expected.Length, TestServer.Hash(expected), Resume: true, Label: "test");

    public void Dispose() => _server.Dispose();
}
