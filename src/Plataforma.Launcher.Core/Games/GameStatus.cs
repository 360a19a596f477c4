namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Estado de un juego en el equipo.
/// </summary>
public enum GameStatus
{
    /// <summary>
    /// Members carry no explicit values; reordering changes their numbers.
    /// </summary>
    NotInstalled,
    Installing,
    Updating,
    Verifying,
    UpdateAvailable,
    Ready,
    Playing,
}
