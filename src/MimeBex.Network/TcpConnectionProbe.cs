using System.Diagnostics;
using System.Net.Sockets;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;

namespace MimeBex.Network;

/// <summary>Probes the game server with a TCP connect and picks the route for a connection mode.</summary>
public sealed class TcpConnectionProbe(IConfigProvider config) : IConnectionProbe
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    public async Task<bool> TestAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken) =>
        await ConnectAsync(host, port, timeout, cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>
    /// Auto tries the direct address first and the tunnel address only when that fails and the
    /// tunnel is enabled; when nothing answers, the direct route is returned as unreachable.
    /// </summary>
    public async Task<ConnectionRoute> SelectAsync(ConnectionMode mode, CancellationToken cancellationToken)
    {
        var current = config.Current;
        if (mode == ConnectionMode.Tunnel)
            return await ProbeAsync(ConnectionMode.Tunnel, current.TunnelHost, current.TunnelPort, cancellationToken).ConfigureAwait(false);

        var direct = await ProbeAsync(ConnectionMode.Direct, current.DirectHost, current.DirectPort, cancellationToken).ConfigureAwait(false);
        if (mode == ConnectionMode.Direct || direct.Reachable || !current.TunnelEnabled) return direct;

        var tunnel = await ProbeAsync(ConnectionMode.Tunnel, current.TunnelHost, current.TunnelPort, cancellationToken).ConfigureAwait(false);
        return tunnel.Reachable ? tunnel : direct;
    }

    private static async Task<ConnectionRoute> ProbeAsync(ConnectionMode mode, string host, int port, CancellationToken cancellationToken)
    {
        var latency = await ConnectAsync(host, port, ProbeTimeout, cancellationToken).ConfigureAwait(false);
        return new ConnectionRoute(mode, host, port, latency is not null, latency);
    }

    /// <summary>The connect time, or null when the address did not answer within the timeout.</summary>
    private static async Task<TimeSpan?> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        using var client = new TcpClient();
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
            return watch.Elapsed;
        }
        catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
    }
}
