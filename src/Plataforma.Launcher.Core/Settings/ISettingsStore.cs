namespace Plataforma.Launcher.Core.Settings;

/// <summary>
/// Guarda y devuelve las preferencias del launcher.
/// </summary>
public interface ISettingsStore
{
    /// <summary>
    /// Devuelve las preferencias guardadas o las predeterminadas si no hay nada guardado.
    /// </summary>
    LauncherSettings Load();

    /// <summary>
    /// Persiste las preferencias.
    /// </summary>
    void Save(LauncherSettings settings);
}
