namespace MimeBex.Core.Abstractions;

/// <summary>Параметры профиля туннеля.</summary>
public sealed record TunnelProfile(
    string Address,
    string ServerPublicKey,
    string Endpoint,
    string AllowedIps,
    int Keepalive,
    int Mtu);
