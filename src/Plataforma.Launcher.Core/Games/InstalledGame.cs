using System.Text.Json;
using Plataforma.Updates.Manifest;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Lo que la última instalación dejó asentado en <c>.plataforma/state.json</c>, dentro de la carpeta del juego: juego,
/// versión, canal y el manifiesto instalado.
/// </summary>
public sealed record InstalledGame(string Game, string Version, string Channel, BuildManifest Manifest)
{
    internal const string StateFile = ".plataforma/state.json";

    /// <summary>El estado registrado en <paramref name="folder"/>, o null si falta o no es válido.</summary>
    public static InstalledGame? Load(string folder) => Read(folder, out var game) == InstalledState.Loaded ? game : null;

    internal static InstalledState Read(string folder, out InstalledGame? game)
    {
        game = null;
        try
        {
            var path = InstallPaths.Resolve(folder, StateFile, allowReserved: true);
            if (!File.Exists(path))
            {
                return InstalledState.Missing;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var manifest = BuildManifest.Parse(System.Text.Encoding.UTF8.GetBytes(root.GetProperty("manifest").GetRawText()));
            var loaded = new InstalledGame(root.GetProperty("game").GetString()!, root.GetProperty("version").GetString()!,
                root.GetProperty("channel").GetString()!, manifest);
            // The state must describe the manifest it carries, and a channel is needed to look for updates.
            if (loaded.Game != manifest.Game || loaded.Version != manifest.Version || string.IsNullOrWhiteSpace(loaded.Channel))
            {
                return InstalledState.Invalid;
            }

            game = loaded;
            return InstalledState.Loaded;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException
            or GameInstallException)
        {
            return InstalledState.Invalid;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return InstalledState.Unreadable;
        }
    }

    internal byte[] ToJson()
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("game", Game);
            writer.WriteString("version", Version);
            writer.WriteString("channel", Channel);
            writer.WritePropertyName("manifest");
            writer.WriteRawValue(Manifest.ToJson());
            writer.WriteEndObject();
        }

        return buffer.ToArray();
    }
}
