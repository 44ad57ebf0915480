using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Публичная конфигурация лаунчера, приходящая с сервера (см. <see cref="LauncherConfig"/>).</summary>
public interface IConfigProvider
{
    /// <summary>
    /// Latest config held in memory; RefreshAsync fetches it again from the server and returns the
    /// new value.
    /// </summary>
    LauncherConfig Current { get; }
    Task<LauncherConfig> RefreshAsync(CancellationToken cancellationToken = default);
}
