using System.Security.Cryptography;
using System.Text;

namespace Plataforma.Launcher.Core.Tokens;

/// <summary>
/// Guarda el refresh token en un archivo: cifrado con DPAPI (usuario actual) en Windows; en los
/// demás sistemas, legible solo por su dueño.
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    private readonly string _path;

    /// <param name="directory">Carpeta del archivo; null, <see cref="DefaultDirectory" />.</param>
    public DpapiTokenStore(string? directory = null)
    {
        _path = Path.Combine(directory ?? DefaultDirectory(), "session.bin");
    }

    /// <summary>La carpeta del launcher dentro de LocalApplicationData.</summary>
    public static string DefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Plataforma", "Launcher");

    public async Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            var data = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
            if (OperatingSystem.IsWindows())
            {
                data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            }

            return data.Length == 0 ? null : Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Sin archivo, o uno de otro usuario o equipo: no hay sesión que restaurar.
            return null;
        }
    }

    public async Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var data = Encoding.UTF8.GetBytes(refreshToken);
        if (OperatingSystem.IsWindows())
        {
            data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Se escribe en un archivo nuevo (creado ya con 0600 fuera de Windows) y se cambia por el
        // anterior: nunca queda un token a medias ni un momento legible por otros.
        var temp = _path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            File.Delete(temp);
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        await using (var stream = new FileStream(temp, options))
        {
            await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temp, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }

        return Task.CompletedTask;
    }
}
