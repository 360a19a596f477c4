namespace Plataforma.Launcher.Core.Images;

/// <summary>
/// Devuelve la ruta local de una imagen, descargándola solo si no está ya en disco.
/// </summary>
/// <remarks>
/// Existe para que las páginas no descarguen lo mismo dos veces por sesión.
/// </remarks>
public interface IImageCache
{
    /// <summary>
    /// La imagen en caché, o null si no hay modo de obtenerla. El llamador trata null
    /// como "no hay imagen".
    /// </summary>
    Task<string?> GetAsync(string url, CancellationToken cancellationToken = default);
}
