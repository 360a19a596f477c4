namespace Plataforma.Launcher.Core.Ipc;

/// <summary>El juego que atiende un pipe: lo que el launcher le cuenta en el hello.</summary>
/// <param name="ServerAddress">Dirección del servidor del canal, o null si el juego usa la suya.</param>
public sealed record GameIpcSession(string Slug, string Version, string Channel, string? ServerAddress);
