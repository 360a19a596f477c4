using System.Diagnostics;

namespace Plataforma.Launcher.Services;

/// <summary>Abre la carpeta con el explorador del sistema: Explorer, Finder o xdg-open.</summary>
public sealed class ShellFolderOpener : IFolderOpener
{
    public void Open(string folder)
    {
        // The folder goes as a single argument, never through a shell, so its name can't add commands.
        string program = OperatingSystem.IsWindows() ? "explorer.exe"
            : OperatingSystem.IsMacOS() ? "open"
            : "xdg-open";
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(program) { ArgumentList = { folder }, UseShellExecute = false });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Without a file manager nothing opens; the launcher keeps working.
            Trace.TraceWarning("No se pudo abrir la carpeta ({0}).", ex.GetType().Name);
        }
    }
}
