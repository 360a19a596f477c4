namespace Plataforma.Launcher.Core.Auth;

/// <summary>
/// Los tres endpoints de Identity que usa el flujo.
/// </summary>
/// <param name="Authorization">authorization_endpoint.</param>
/// <param name="Token">token_endpoint.</param>
/// <param name="EndSession">end_session_endpoint.</param>
public sealed record OidcEndpoints(Uri Authorization, Uri Token, Uri EndSession);
