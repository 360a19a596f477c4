/*
 * Opens an http or https URL through the OS shell, which chooses the default browser. Any other
 * scheme throws ArgumentException before a process starts. The task completes without waiting for
 * the browser.
 */
using System.Diagnostics;

namespace Plataforma.Launcher.Core.Auth;

/// <summary>Abre la URL en el navegador por defecto del sistema.</summary>
public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    /// <inheritdoc />
    public Task OpenAsync(Uri url, CancellationToken cancellationToken)
    {
        if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Solo se abren URL http(s) en el navegador.", nameof(url));
        }

        using var process = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
