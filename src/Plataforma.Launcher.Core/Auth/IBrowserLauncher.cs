namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Abre una URL en el navegador por defecto del equipo.
/// </summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Returns once the browser has been asked to open; it does not wait for the login.
    /// </summary>
    Task OpenAsync(Uri url, CancellationToken cancellationToken);
}
