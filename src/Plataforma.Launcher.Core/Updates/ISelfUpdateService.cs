namespace Plataforma.Launcher.Core.Updates;

/// <summary>
/// Comprueba, baja y reinicia para aplicar la actualización del launcher propiamente dicho.
/// Separado de "abrir un juego": una falla aquí no debe bloquearlo.
/// </summary>
public interface ISelfUpdateService
{
    /// <summary>
    /// Se levanta cada vez que estado o avance cambian: la pantalla se engancha aquí en vez de preguntar.
    /// </summary>
    event Action Changed;

    /// <summary>
    /// Paso en curso.
    /// </summary>
    UpdateState State { get; }

    /// <summary>
    /// Avance del paso en curso.
    /// </summary>
    int DownloadProgress { get; }

    /// <summary>La versión que ofrece el canal activo, o null mientras no haya una.</summary>
    string? AvailableVersion { get; }

    /// <summary>La versión que está corriendo.</summary>
    string CurrentVersion { get; }

    /// <summary>True cuando esta versión quedó por debajo del mínimo del canal.</summary>
    bool UpdateRequired { get; }

    /// <summary>El mínimo que publica el canal.</summary>
    string? MinSupported { get; }

    /// <summary>True cuando la actualización ya quedó descargada y lo que resta es reiniciar.</summary>
    bool IsReadyToApply { get; }

    /// <summary>
    /// Lee el estado de la actualización y lo deja disponible. No descarga nada.
    /// </summary>
    Task RefreshStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Consulta al canal y deja lista una actualización.
    /// </summary>
    Task CheckNowAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Comprueba, descarga, aplica la actualización y reinicia el launcher.
    /// </summary>
    Task RunAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Aplica lo ya descargado y reinicia el launcher.
    /// </summary>
    void ApplyAndRestart();
}
