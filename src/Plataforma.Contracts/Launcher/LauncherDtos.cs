/*
 * Immutable records carrying the launcher's version status and setup download details.
 */
namespace Plataforma.Contracts.Launcher;

public sealed record LauncherStatusDto(string Latest, string MinSupported, bool UpdateRequired);
public sealed record LauncherDownloadDto(string Version, string SetupUrl, long? Size);
