using MimeBex.Core.Models;

namespace MimeBex.Core.Abstractions;

/// <summary>Результат выбора маршрута до игровых серверов.</summary>
public sealed record ConnectionRoute(
    ConnectionMode Mode, string Host, int Port, bool Reachable, TimeSpan? Latency);
