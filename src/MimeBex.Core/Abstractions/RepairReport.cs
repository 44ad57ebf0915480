namespace MimeBex.Core.Abstractions;

/// <summary>Отчёт о восстановлении файлов игры.</summary>
public sealed record RepairReport(
    int Checked,
    int Repaired,
    int Missing,
    int Unknown,
    int Failed,
    long DownloadedBytes);
