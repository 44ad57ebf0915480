namespace MimeBex.Core.Models;

/// <summary>Режим подключения к игровому серверу.</summary>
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
