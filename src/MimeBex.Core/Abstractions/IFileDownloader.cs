namespace MimeBex.Core.Abstractions;

/// <summary>Загрузчик одного файла с проверкой целостности (SHA-256), resume и атомарной записью
/// (.part → rename). Окончательный контроль — SHA-256 после записи.</summary>
public interface IFileDownloader
{
    /// <summary>
    /// The file must pass its SHA-256 check after writing, so a failed check leaves no final file.
    /// </summary>
    Task DownloadAsync(
        DownloadRequest request, IProgress<OperationProgress>? progress, CancellationToken cancellationToken);
}
