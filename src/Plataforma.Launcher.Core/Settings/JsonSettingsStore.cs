using System.Text.Json;
using Plataforma.Launcher.Core.Tokens;

namespace Plataforma.Launcher.Core.Settings;

/// <summary>
/// Las preferencias en <c>settings.json</c>, en la carpeta de datos del launcher.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly Lock _lock = new();

    public JsonSettingsStore(string? directory = null)
    {
        _path = Path.Combine(directory ?? DpapiTokenStore.DefaultDirectory(), "settings.json");
    }

    public LauncherSettings Load()
    {
        lock (_lock)
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_path), Json) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Un archivo ilegible no impide arrancar: quedan las preferencias predeterminadas.
                return new();
            }
        }
    }

    public void Save(LauncherSettings settings)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Se escribe aparte y se mueve encima, para no dejar nunca un archivo a medias.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
            File.Move(tmp, _path, overwrite: true);
        }
    }
}
