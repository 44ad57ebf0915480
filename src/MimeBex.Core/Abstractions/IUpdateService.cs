using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Обновление и компоненты: проверка, первоначальная установка.</summary>
public interface IUpdateService
{
    /// <summary>
    /// Install, repair, uninstall and pre-launch verification all work on files listed in
    /// manifest.json.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>Проверить версию клиента и требование версии самого лаунчера.</summary>
    Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Первоначальная установка (папка доступна для записи); путь/ярлык — в state.</summary>
    Task InstallAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>Восстановить файлы игры по manifest.json. Возвращает отчёт.</summary>
    Task<RepairReport> RepairAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>Удалить игровые файлы (ярлык, лаунчер и настройки пользователя не удаляются).
    /// Лок-файлы регистрируются для перемещения при перезагрузке. Возвращает число отложенных файлов.</summary>
    Task<long> UninstallAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>Проверка целостности перед запуском: выборочные файлы клиента
    /// по манифесту. <see cref="PreLaunchCheck.Critical"/> — для поведения при mismatch.</summary>
    Task<PreLaunchCheck> VerifyBeforeLaunchAsync(CancellationToken cancellationToken = default);
}
