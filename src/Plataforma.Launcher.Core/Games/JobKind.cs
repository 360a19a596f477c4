namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Tipo de trabajo sobre un juego.
/// </summary>
public enum JobKind
{
    /// <summary>
    /// Members carry no explicit values; reordering changes their numbers.
    /// </summary>
    Install,
    Update,
    Verify,
}
