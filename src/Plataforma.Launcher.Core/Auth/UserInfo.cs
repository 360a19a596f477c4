namespace Plataforma.Launcher.Core.Auth;

/// <summary>Datos del usuario tomados del id_token de Identity.</summary>
public sealed record UserInfo(string Subject, string DisplayName, string Email);
