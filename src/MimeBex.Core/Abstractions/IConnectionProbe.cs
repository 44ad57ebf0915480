using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Пробы связности и выбор маршрута (direct / tunnel / auto).</summary>
public interface IConnectionProbe
{
    /// <summary>
    /// True when host and port answer within the timeout; only a yes or no.
    /// </summary>
    Task<bool> TestAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken = default);
    Task<ConnectionRoute> SelectAsync(ConnectionMode mode, CancellationToken cancellationToken = default);
}
