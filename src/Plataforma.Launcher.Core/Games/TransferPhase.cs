namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Fase en curso de un trabajo.
/// </summary>
public enum TransferPhase
{
    /// <summary>
    /// Members carry no explicit values; reordering changes their numbers.
    /// </summary>
    Preparing,
    Downloading,
    Building,
    Applying,
    Verifying,
    Done,
}
