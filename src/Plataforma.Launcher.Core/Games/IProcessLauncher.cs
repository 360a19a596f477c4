namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Arranca el ejecutable del juego y lo observa. Separado para poder sustituirlo en los tests sin lanzar nada de verdad.
/// </summary>
public interface IProcessLauncher
{
    /// <summary>
    /// Arguments go as a list, one entry per argument, and the working directory is given
    /// separately.
    /// </summary>
    IGameProcess Start(string executable, IReadOnlyList<string> arguments, string workingDirectory);
}
