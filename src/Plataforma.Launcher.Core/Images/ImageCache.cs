using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Plataforma.Contracts.Net;
using Plataforma.Launcher.Core.Tokens;

namespace Plataforma.Launcher.Core.Images;

/// <summary>
/// Caché en disco de las imágenes del catálogo: cada URL permitida se baja una vez a un archivo
/// con el SHA-256 de la URL como nombre.
/// </summary>
public sealed class ImageCache : IImageCache
{
    private readonly HttpClient _http;
    private readonly HttpPolicy _policy;
    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly ConcurrentDictionary<string, Task<string?>> _downloads = new();

    public ImageCache(HttpClient http, MediaOptions options, HttpPolicy policy)
    {
        _http = http;
        _policy = policy;
        _directory = string.IsNullOrWhiteSpace(options.CacheDirectory)
            ? Path.Combine(DpapiTokenStore.DefaultDirectory(), "images")
            : options.CacheDirectory;
        _maxBytes = options.MaxImageBytes;
    }

    public async Task<string?> GetAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!_policy.TryAllow(url, out var uri))
        {
            return null;
        }

        var path = Path.Combine(_directory,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(uri!.AbsoluteUri))));
        if (File.Exists(path))
        {
            return path;
        }

        // Quien pide la misma imagen mientras se baja espera a esa descarga; una fallida se olvida
        // para reintentarla en la próxima petición.
        var download = _downloads.GetOrAdd(path, _ => DownloadAsync(uri, path));
        var result = await download.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (result is null)
        {
            _downloads.TryRemove(new KeyValuePair<string, Task<string?>>(path, download));
        }

        return result;
    }

    private async Task<string?> DownloadAsync(Uri uri, string path)
    {
        await Task.Yield();
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > _maxBytes)
            {
                return null;
            }

            Directory.CreateDirectory(_directory);
            await using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var target = File.Create(temp))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    // Sin Content-Length el límite se comprueba mientras llega.
                    if (target.Length + read > _maxBytes)
                    {
                        return null;
                    }

                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                }
            }

            File.Move(temp, path, overwrite: true);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or TaskCanceledException)
        {
            return null;
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
