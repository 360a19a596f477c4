using Plataforma.Contracts.Net;

namespace Plataforma.Launcher.Core;

/// <summary>La política de red del launcher, con los hosts internos que aprueban las opciones.</summary>
public static class LauncherHttpPolicy
{
    public static HttpPolicy FromOptions(LauncherOptions options) => new(options.ApprovedInternalHosts);
}
