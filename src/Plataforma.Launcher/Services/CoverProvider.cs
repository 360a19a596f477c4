using Avalonia.Media.Imaging;
using Plataforma.Contracts.Media;
using Plataforma.Launcher.Core.Images;

namespace Plataforma.Launcher.Services;

/// <summary>Elige la variante del ancho pedido, la baja por la caché y la decodifica.</summary>
public sealed class CoverProvider(IImageCache cache) : ICoverProvider
{
    public async Task<Bitmap?> LoadAsync(MediaImageDto image, int width, CancellationToken cancellationToken)
    {
        MediaVariantDto? variant = Nearest(image.Variants, width);
        if (variant is null)
        {
            return null;
        }

        string? path = await cache.GetAsync(variant.Url, cancellationToken).ConfigureAwait(false);
        if (path is null)
        {
            return null;
        }

        // Decoding happens off the UI thread; a file that doesn't decode fails this load, and the
        // caller leaves the card with its initial.
        return await Task.Run(() =>
        {
            using FileStream stream = File.OpenRead(path);
            return Bitmap.DecodeToWidth(stream, width);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The variant whose width is closest to <paramref name="width"/>; on a tie the wider one.</summary>
    private static MediaVariantDto? Nearest(IReadOnlyList<MediaVariantDto> variants, int width) =>
        variants.OrderBy(v => Math.Abs(v.Width - width)).ThenByDescending(v => v.Width).FirstOrDefault();
}
