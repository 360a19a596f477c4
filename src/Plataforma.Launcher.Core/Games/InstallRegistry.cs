using System.IO;
using System.Text.Json;
using Plataforma.Launcher.Core.Settings;
using Plataforma.Launcher.Core.Tokens;
using Plataforma.Updates.Manifest;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Where games are installed: which game goes in which subfolder of the install root.
/// </summary>
/// <remarks>
/// The root comes from migrated settings, then launcher options, then the default. The subfolder defaults
/// to the game's slug, so the layout under the root is predictable and readable; and because a registered
/// folder is remembered and never recomputed, changing the root later never moves an installed game
/// out from under the shortcuts that point at it.
/// </remarks>
public sealed class InstallRegistry
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly LauncherOptions _options;
    private readonly ISettingsStore _settings;
    private readonly Lock _lock = new();

    public InstallRegistry(string directory, LauncherOptions options, ISettingsStore settings)
    {
        _options = options;
        _settings = settings;
        // A null directory falls back to the token store's folder, so the games record lives
        // beside the tokens.
        _path = Path.Combine(directory ?? DpapiTokenStore.DefaultDirectory(), "games.json");
    }

    /// <summary>Root where new games are installed: migrated settings, then <see cref="LauncherOptions.Games"/>, then default.</summary>
    public string InstallRoot
    {
        get
        {
            // Empty or absent setting falls through (not just null).
            var configured = _settings.Load().InstallRoot;
            // Whitespace-only values count as unset at both levels, so a blank setting can never
            // become the install root.
            return string.IsNullOrWhiteSpace(configured)
                ? string.IsNullOrWhiteSpace(_options.Games.InstallRoot)
                    ? InstallPaths.DefaultRoot()
                    : _options.Games.InstallRoot
                : configured;
        }
    }

    /// <summary>File downloads worked in parallel: migrated settings, then launcher options.</summary>
    public int ParallelDownloads
    {
        get
        {
            var configured = _settings.Load().ParallelDownloads;
            // A configured value of zero or out of range is clamped, and a missing one falls back
            // to the options.
            return GamesOptions.ClampParallel(configured ?? _options.Games.ParallelDownloads);
        }
    }

    /// <summary>Folder the game is installed in: wherever it was put, else a slug-named folder under the root.</summary>
    public string FolderFor(string slug)
    {
        // The slug check comes before Path.Combine, so a slug like "../x" never reaches a path.
        if (!ManifestRules.GameSlug().IsMatch(slug))
        {
            throw new ArgumentException("El slug del juego no es válido.", nameof(slug));
        }

        lock (_lock)
        {
            // A remembered folder wins over the root, so changing InstallRoot never relocates a
            // game that is already registered.
            return Load().TryGetValue(slug, out var folder) ? folder : Path.Combine(InstallRoot, slug);
        }
    }

    public void Register(string slug, string folder)
    {
        lock (_lock)
        {
            // A record that exists but cannot be read fails the registration instead of being
            // written over with this one entry.
            var map = Load(forWrite: true);
            // Stored fully qualified, so a later change of current directory cannot change where
            // the folder points.
            map[slug] = Path.GetFullPath(folder);
            Save(map);
        }
    }

    public void Unregister(string slug)
    {
        lock (_lock)
        {
            var map = Load();
            if (map.Remove(slug))
            {
                Save(map);
            }
        }
    }

    /// <summary>
    /// Installed games, from each game's <c>state.json</c>. Both sources feed
    /// it: the folder remembered with Register (install location chosen by the player), plus a scan of the
    /// install root. Without the scan, a game that exists in its default folder but was never registered
    /// would not be found.
    /// </summary>
    public IReadOnlyDictionary<string, InstalledGame> Installed()
    {
        var result = new Dictionary<string, InstalledGame>(StringComparer.Ordinal);
        lock (_lock)
        {
            // By remembered folder, ignoring entries that died.
            foreach (var (slug, folder) in Load())
            {
                var installed = InstalledGame.Load(folder);
                // The state.json must name the same slug, so a folder reused by another game is
                // not reported under this one.
                if (installed != null && installed.Game == slug)
                {
                    result[slug] = installed;
                }
            }

            // By scan: each folder under the root whose state.json is for that real slug. Folder names must
            // pass ManifestRules' shared GameSlug().
            var root = InstallRoot;
            if (Directory.Exists(root))
            {
                foreach (var folder in Directory.EnumerateDirectories(root))
                {
                    var slug = Path.GetFileName(folder);
                    // Registered entries take precedence, and folder names that are not valid
                    // slugs are ignored.
                    if (result.ContainsKey(slug) || !ManifestRules.GameSlug().IsMatch(slug))
                    {
                        continue;
                    }
                    var installed = InstalledGame.Load(folder);
                    if (installed != null && installed.Game == slug)
                    {
                        result[slug] = installed;
                    }
                }
            }
        }

        return result;
    }

    private Dictionary<string, string> Load(bool forWrite = false)
    {
        try
        {
            if (File.Exists(_path))
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
                if (stored != null)
                {
                    // Keys that are not valid slugs are dropped on read, so a hand-edited file
                    // cannot inject a path through the key.
                    return new Dictionary<string, string>(
                        stored.Where(kv => ManifestRules.GameSlug().IsMatch(kv.Key)),
                        StringComparer.Ordinal);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // No record: games are simply installed in the root.
            if (forWrite)
            {
                throw new GameInstallException(GameInstallError.Failed, "No se pudo leer el registro de juegos instalados.", ex);
            }
        }

        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private void Save(Dictionary<string, string> map)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        // Writing to a side file and then moving it over the target means a crash mid-write never
        // leaves a half-written games.json.
        File.WriteAllText(tmp, JsonSerializer.Serialize(map, Json));
        File.Move(tmp, _path, overwrite: true);
    }
}
