namespace MimeBex.Core.Abstractions;

/// <summary>Управление интегрированным туннелем WireGuard.</summary>
public interface ITunnelService
{
    /// <summary>
    /// Reports only whether the interface is up, not whether the servers can be reached through it.
    /// </summary>
    Task<bool> IsUpAsync(CancellationToken cancellationToken = default);

    /// <summary>Поднять интегрированный туннель. Если интерфейс уже up — возвращает управление.
    /// Исключение — ошибка поднятия.</summary>
    Task EnsureUpAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>Снять туннель, если он включён самим лаунчером. Если туннеля нет
    /// или он снят внешне — не трогать.</summary>
    Task BringDownAsync(CancellationToken cancellationToken = default);
}
