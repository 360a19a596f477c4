namespace Plataforma.Launcher.Core.Settings;

/// <summary>
/// Preferencias que el jugador cambia desde Ajustes. Un valor nulo deja el de las opciones del launcher.
/// </summary>
public sealed record LauncherSettings
{
    /// <summary>Recibir las versiones beta del launcher.</summary>
    public bool BetaChannel { get; set; }

    /// <summary>Carpeta raíz de las instalaciones nuevas.</summary>
    public string? InstallRoot { get; set; }

    /// <summary>Descargas en paralelo por trabajo.</summary>
    public int? ParallelDownloads { get; set; }
}
