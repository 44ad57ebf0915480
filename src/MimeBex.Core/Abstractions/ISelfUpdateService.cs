using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Самообновление лаунчера: проверка launcher.json, скачивание новой сборки
/// в <c>update/</c>, проверка SHA-256 + подписи, бэкап, запуск MimeBex.Updater.</summary>
public interface ISelfUpdateService
{
    /// <summary>Проверить: есть ли более новая версия лаунчера. Возвращает конфигурацию новой
    /// версии; если обновления нет — null.</summary>
    Task<LauncherVersion?> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Скачать и проверить обновление лаунчера. После успеха лаунчер должен завершиться
    /// и дать Updater произвести замену. Исключение — если проверка не пройдена (старая версия
    /// остаётся рабочей).</summary>
    Task ApplyAsync(LauncherVersion version, IProgress<OperationProgress> progress, CancellationToken cancellationToken = default);
}
