namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// La verdad del estado de juego en el shell. Descarga, instala, lanza y
/// limpia; la interfaz solo observa y pide.
/// </summary>
/// <remarks>
/// <para>
/// Los cambios vienen por los eventos, no por polling: las ventanas se enganchan a
/// <see cref="StatusChanged"/> en vez de preguntar.
/// </para>
/// <para>
/// <see cref="JobsChanged"/> puede llegar fuera del hilo de la interfaz: quien renderiza
/// vuelve a él antes de tocar controles. Los handlers no deben bloquear.
/// </para>
/// </remarks>
public interface IGameManager : IAsyncDisposable
{
    /// <summary>Un estado cambió. El argumento es el slug afectado.</summary>
    event Action<string> StatusChanged;

    /// <summary>La lista de trabajos cambió: agrega, quita o cambia su estado.</summary>
    event Action JobsChanged;

    /// <summary>Los trabajos de esta sesión.</summary>
    IReadOnlyList<DownloadJob> Jobs { get; }

    /// <summary>El estado actual de un juego.</summary>
    GameStatus GetStatus(string slug);

    /// <summary>El trabajo activo de un juego, o null si no hay ninguno.</summary>
    DownloadJob? ActiveJob(string slug);

    /// <summary>El último trabajo de un juego, activo o no. Es lo que la vista muestra cuando hay error.</summary>
    DownloadJob? LastJob(string slug);

    /// <summary>Lo que el último traslado dejó asentado, o null si el juego no está instalado.</summary>
    InstalledGame? InstalledGameFor(string slug);

    /// <summary>
    /// La carpeta de instalación del juego, o null si no está instalado.
    /// </summary>
    /// <remarks>
    /// Va de la mano con <see cref="InstalledGameFor"/>: éste da el <c>buildId</c>
    /// activo y aquí la raíz donde viven el estado y las carpetas por build.
    /// </remarks>
    string? FolderOf(string slug);

    /// <summary>Vuelve a mirar cada juego contra las carpetas: se usa cuando la pantalla entra en foco.</summary>
    void Refresh();

    /// <summary>
    /// Revisa qué juegos de la biblioteca tienen versión distinta a la instalada.
    /// </summary>
    Task CheckUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Instala un juego. El trabajo se devuelve ya agregado a la lista.</summary>
    DownloadJob Install(string slug, string title);

    /// <summary>Lleva un juego a la versión de su canal activo.</summary>
    DownloadJob Update(string slug, string title);

    /// <summary>Revisa un juego instalado contra su manifest.</summary>
    DownloadJob Verify(string slug, string title);

    /// <summary>Desinstala un juego.</summary>
    Task UninstallAsync(string slug);

    /// <summary>
    /// Inicia el juego instalado.
    /// </summary>
    Task<LaunchedGame> LaunchAsync(string slug);

    /// <summary>Pausa el trabajo.</summary>
    void Pause(Guid id);

    /// <summary>Reanuda un trabajo pausado.</summary>
    void Resume(Guid id);

    /// <summary>Cancela el trabajo.</summary>
    void Cancel(Guid id);

    /// <summary>Quita un trabajo terminal de la lista.</summary>
    void Remove(Guid id);
}
