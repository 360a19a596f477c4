namespace Plataforma.Launcher.Core.Protocol;

/// <summary>
/// Acciones que pueden pedirse por la URL.
/// </summary>
public enum ProtocolAction
{
    /// <summary>
    /// Members carry no explicit values; their numbers follow declaration order.
    /// </summary>
    Launch,

    Install,

    Open,
}
