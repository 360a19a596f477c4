namespace Plataforma.Launcher.Core;

/// <summary>
/// Opciones del launcher: appsettings.json junto al ejecutable y variables PLATAFORMA_*.
/// </summary>
public sealed class LauncherOptions
{
    /// <summary>Esquema de los enlaces que abren el launcher (<c>plataforma://</c>).</summary>
    public string ProtocolScheme { get; set; } = "plataforma";

    /// <summary>Base de Identity (OIDC); termina en '/'.</summary>
    public Uri IdentityUri { get; set; } = new("https://localhost/");

    /// <summary>Base de la API; termina en '/'.</summary>
    public Uri ApiUri { get; set; } = new("https://localhost/");

    /// <summary>Tiempo máximo de espera al navegador durante el inicio de sesión.</summary>
    public TimeSpan SignInTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Llaves públicas de firma de manifiestos: id de llave -> SubjectPublicKeyInfo en base64.</summary>
    public Dictionary<string, string> TrustedManifestKeys { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Hosts internos con HTTP en claro autorizado (véase HttpPolicy).</summary>
    public List<string> ApprovedInternalHosts { get; set; } = [];

    public GamesOptions Games { get; set; } = new();

    public UpdatesOptions Updates { get; set; } = new();

    public MediaOptions Media { get; set; } = new();
}

/// <summary>Instalación y actualización de juegos.</summary>
public sealed class GamesOptions
{
    public const int MaxParallelDownloads = 16;

    /// <summary>Carpeta raíz de las instalaciones; vacía, la predeterminada.</summary>
    public string? InstallRoot { get; set; }

    public int ParallelDownloads { get; set; } = 4;

    /// <summary>Trabajos (instalar, actualizar, verificar) que corren a la vez.</summary>
    public int ConcurrentJobs { get; set; } = 1;

    public string Channel { get; set; } = "stable";

    /// <summary>Cada cuánto se buscan versiones nuevas de los juegos instalados.</summary>
    public TimeSpan UpdateCheckInterval { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Descargas en paralelo dentro de 1..<see cref="MaxParallelDownloads"/>.</summary>
    public static int ClampParallel(int value) => Math.Clamp(value, 1, MaxParallelDownloads);
}

/// <summary>Actualización del propio launcher (Velopack).</summary>
public sealed class UpdatesOptions
{
    /// <summary>URL o carpeta con los paquetes; vacía, sin actualizaciones.</summary>
    public string? Source { get; set; }

    public string Channel { get; set; } = "stable";

    /// <summary>Cada cuánto se comprueba si hay una versión nueva del launcher.</summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(4);
}

/// <summary>Imágenes del catálogo.</summary>
public sealed class MediaOptions
{
    /// <summary>Carpeta de la caché de imágenes; vacía, la del launcher.</summary>
    public string? CacheDirectory { get; set; }

    /// <summary>Tamaño máximo de una imagen descargada.</summary>
    public long MaxImageBytes { get; set; } = 5 * 1024 * 1024;
}
