namespace MimeBex.Core.Models;

/// <summary>Режим подключения к игровому серверу (ТЗ §5.3a, §22.14).</summary>
public enum ConnectionMode
{
    /// <summary>
    /// Auto lets the probe choose Direct or Tunnel; the choice made is returned in
    /// ConnectionRoute.Mode.
    /// </summary>
    Auto,
    Direct,
    Tunnel
}
