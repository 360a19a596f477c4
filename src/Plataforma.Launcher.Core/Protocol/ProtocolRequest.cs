namespace Plataforma.Launcher.Core.Protocol;

/// <summary>Lo que pide un enlace <c>plataforma://</c>: una acción sobre un juego.</summary>
/// <param name="Slug">Slug ya validado con ManifestRules.GameSlug.</param>
public sealed record ProtocolRequest(ProtocolAction Action, string Slug);
