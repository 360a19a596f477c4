using Velopack;

namespace Plataforma.Launcher.Core.Updates;

/// <summary>Una versión nueva del launcher encontrada en un canal, lista para descargarse.</summary>
/// <param name="Version">La versión que ofrece el canal.</param>
/// <param name="Channel">El canal donde se encontró (la descarga usa el mismo).</param>
/// <param name="Info">Lo que devolvió Velopack; null en los clientes que no son de Velopack.</param>
public sealed record PendingUpdate(string Version, string Channel, UpdateInfo? Info = null);
