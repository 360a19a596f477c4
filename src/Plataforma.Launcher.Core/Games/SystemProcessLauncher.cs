using System.Diagnostics;

namespace Plataforma.Launcher.Core.Games;

/// <summary>Arranca el juego con <see cref="Process"/>.</summary>
/// <remarks>
/// Los argumentos se pasan uno a uno con <see cref="ProcessStartInfo.ArgumentList"/>, así que ninguna ruta que rellene la
/// plataforma se mezcla con los separadores del comando.
/// </remarks>
public sealed class SystemProcessLauncher : IProcessLauncher
{
  public IGameProcess Start(string executable, IReadOnlyList<string> arguments, string workingDirectory)
  {
    // UseShellExecute false runs the executable directly, so the working directory is applied and
    // no file association is involved.
    ProcessStartInfo start = new(executable) { WorkingDirectory = workingDirectory, UseShellExecute = false };

    foreach (string argument in arguments)
    {
      start.ArgumentList.Add(argument);
    }

    // Process.Start can return null without throwing; that case becomes an error instead of a null
    // process.
    Process process = Process.Start(start) ?? throw new InvalidOperationException("El sistema no devolvió el proceso.");
    return new SystemGameProcess(process);
  }

  private sealed class SystemGameProcess(Process process) : IGameProcess
  {
    public int Id => process.Id;

    public Task WaitForExitAsync(CancellationToken cancellationToken) => process.WaitForExitAsync(cancellationToken);

    /// <summary>
    /// Disposing releases only the handle; the game keeps running.
    /// </summary>
    public void Dispose() => process.Dispose();
  }
}
