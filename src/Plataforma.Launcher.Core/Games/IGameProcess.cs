namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Un proceso lanzado: se espera su cierre y se libera soltando la observación.
/// </summary>
public interface IGameProcess : IDisposable
{
    /// <summary>
    /// The operating system process id of the launched game.
    /// </summary>
    int Id { get; }

    Task WaitForExitAsync(CancellationToken cancellationToken);
}
