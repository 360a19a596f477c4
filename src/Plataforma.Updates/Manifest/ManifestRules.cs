using System.Text.RegularExpressions;

namespace Plataforma.Updates.Manifest;

/// <summary>Reglas de nombres de un manifiesto: slug del juego, versión y rutas de fichero.</summary>
public static partial class ManifestRules
{
    /// <summary>Slug en minúscula, dígitos y guiones; sin caracteres de ruta.</summary>
    [GeneratedRegex(@"^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?\z", RegexOptions.CultureInvariant)]
    public static partial Regex GameSlug();

    [GeneratedRegex(@"^[0-9]{1,9}(?:\.[0-9]{1,9}){0,3}(?:-[0-9A-Za-z]+(?:\.[0-9A-Za-z]+)*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex Version();

    /// <summary>Versión numérica (1.2.3) con sufijo opcional (1.2.3-beta.1).</summary>
    public static bool IsValidVersion(string? version) => version is { Length: <= 64 } && Version().IsMatch(version);

    /// <summary>Ruta relativa con '/', sin raíz, sin segmentos vacíos, '.' ni '..'.</summary>
    public static bool IsValidPath(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 1024 || path.Contains('\\') || path.Contains(':'))
        {
            return false;
        }

        foreach (string segment in path.Split('/'))
        {
            if (segment is "" or "." or ".." || segment.Any(char.IsControl))
            {
                return false;
            }
        }

        return true;
    }
}
