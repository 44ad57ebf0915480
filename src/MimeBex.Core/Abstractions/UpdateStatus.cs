namespace MimeBex.Core.Abstractions;

/// <summary>Статус обновления клиента: версия manifest, требование лаунчера
/// (<see cref="RequiredLauncherVersion"/>).</summary>
public sealed record UpdateStatus(
    bool IsInstalled,
    string? LocalVersion,
    string? RemoteVersion,
    bool ClientUpdateAvailable,
    bool LauncherTooOld,
    string RequiredLauncherVersion);
