using Avalonia.Media.Imaging;
using Plataforma.Contracts.Media;

namespace Plataforma.Launcher.Services;

/// <summary>Portadas listas para dibujar.</summary>
public interface ICoverProvider
{
    /// <summary>La variante de <paramref name="image"/> más cercana a <paramref name="width"/>, decodificada; null si no hay.</summary>
    Task<Bitmap?> LoadAsync(MediaImageDto image, int width, CancellationToken cancellationToken);
}
