using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Запуск клиента и мульти-клиент. Реализация — только в MimeBex.Client.</summary>
public interface IGameLauncher
{
    /// <summary>
    /// Compared with MaxClients to decide whether another client may be started.
    /// </summary>
    int RunningClients { get; }
    int MaxClients { get; }
    bool IsInstalled { get; }

    /// <summary>Запустить клиент. Возвращает ErrorCode (0 — успех).</summary>
    int Launch();

    /// <summary>
    /// Minimize and restore act on all running clients together.
    /// </summary>
    void MinimizeAll();
    void RestoreAll();

    /// <summary>Применить настройки игры (частота ввода мыши, sleep-delay) при запуске.</summary>
    void ApplyGameSettings(LauncherState state);
    /// <summary>
    /// Loads game settings into the state; ApplyGameSettings writes them back when the client
    /// starts.
    /// </summary>
    void LoadGameSettings(LauncherState state);
}
