namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Resultado de leer el estado instalado de un juego.
/// </summary>
public enum InstalledState
{
    /// <summary>
    /// Members carry no explicit values; reordering changes their numbers.
    /// </summary>
    Loaded,
    Missing,
    Invalid,
    Unreadable,
}
