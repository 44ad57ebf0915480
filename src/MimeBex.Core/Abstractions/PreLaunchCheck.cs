namespace MimeBex.Core.Abstractions;

/// <summary>Результат проверки перед запуском (ТЗ §21.1.2, §21.6). <see cref="Critical"/> — запуск
/// блокируется (ТЗ §16.11).</summary>
public sealed record PreLaunchCheck(
    bool Ok,
    int Checked,
    IReadOnlyList<string> Modified,
    bool Critical);
