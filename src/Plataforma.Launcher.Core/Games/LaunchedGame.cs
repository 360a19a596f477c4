namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// El juego arrancado: su identificador, su proceso y la tubería <see cref="PipeName"/> por la que el launcher le habla.
/// </summary>
public sealed record LaunchedGame(string Slug, int ProcessId, string PipeName);
