/*
 * Keeps launcher settings in memory, with asynchronous loading and saving.
 */
using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Хранилище настроек лаунчера.</summary>
public interface ISettingsStore
{
    /// <summary>
    /// SaveAsync takes no argument, so it writes whatever this object holds.
    /// </summary>
    LauncherState State { get; }

    Task<LauncherState> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Сохранить текущее состояние.</summary>
    Task SaveAsync(CancellationToken cancellationToken = default);
}
