namespace Plataforma.Launcher.Services;

/// <summary>Abre una carpeta en el explorador de archivos del sistema.</summary>
public interface IFolderOpener
{
    void Open(string folder);
}
