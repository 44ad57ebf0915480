namespace MimeBex.Core.Abstractions;

/// <summary>Результат проверки перед запуском. <see cref="Critical"/> — запуск
/// блокируется.</summary>
public sealed record PreLaunchCheck(
    bool Ok,
    int Checked,
    IReadOnlyList<string> Modified,
    bool Critical);
