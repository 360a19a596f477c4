/*
 * Wraps the launcher's server API calls over two HttpClients: an authenticated one used by default
 * and an anonymous one used only for the launcher status request. GET calls go through GetAsync,
 * which picks the client, turns a 401 from the authenticated client into SessionExpiredException,
 * throws on other failure codes and deserializes with the shared Json options. The POST methods
 * repeat the same 401 and status checks inline. A null response body becomes an empty list, a
 * default status or an HttpRequestException, depending on the method.
 */
using System.Net;
using System.Net.Http.Json;
using Plataforma.Contracts.Catalog;
using Plataforma.Contracts.Launcher;
using Plataforma.Contracts.Library;
using Plataforma.Contracts.Releases;
using Plataforma.Contracts.Tickets;
using Plataforma.Launcher.Core.Auth;

namespace Plataforma.Launcher.Core.Api;

/// <summary>
/// Cliente de la Api de servidor que usa el launcher: biblioteca, catálogo, estado del
/// launcher, canales y tickets.
/// </summary>
public sealed class ApiClient : ILauncherApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, and these options are used
    /// for every request and response body.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        // El catálogo publica los enums por nombre en texto ("Game", "Native").
        // Sin esto el launcher fallaría al leerlos como número.
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    /// <summary>
    /// A 401 from this client is not mapped to SessionExpiredException, because GetAsync maps it
    /// only when no client argument is passed.
    /// </summary>
    private readonly HttpClient _anonymousHttp;

    public ApiClient(HttpClient http, HttpClient anonymousHttp)
    {
        _http = http;
        _anonymousHttp = anonymousHttp;
    }

    public async Task<IReadOnlyList<LibraryItemDto>> GetLibraryAsync(CancellationToken cancellationToken)
    {
        List<LibraryItemDto>? items = await GetAsync<List<LibraryItemDto>>("api/library", cancellationToken);
        // A JSON null body yields an empty list, so callers can enumerate the result without a
        // null check.
        return items ?? [];
    }

    public async Task<IReadOnlyList<GameSummaryDto>> GetGamesAsync(CancellationToken cancellationToken)
    {
        List<GameSummaryDto>? games = await GetAsync<List<GameSummaryDto>>("api/games", cancellationToken);
        return games ?? [];
    }

    /// <summary>
    /// Escaping keeps characters such as '/' inside one path segment, and the POST sends no body.
    /// </summary>
    public async Task AddToLibraryAsync(string slug, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http.PostAsync($"api/library/{Uri.EscapeDataString(slug)}", content: null, cancellationToken);

        // The 401 is checked before EnsureSuccessStatusCode, so an expired session surfaces as
        // SessionExpiredException and not as HttpRequestException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new SessionExpiredException();
        }

        response.EnsureSuccessStatusCode();
    }

    public async Task<LauncherStatusDto> GetLauncherStatusAsync(string channel, string version, CancellationToken cancellationToken)
    {
        // Anónimo: el endpoint no exige sesión.
        var path = $"api/launcher/status?channel={Uri.EscapeDataString(channel)}&version={Uri.EscapeDataString(version)}";
        var status = await GetAsync<LauncherStatusDto>(path, cancellationToken, client: _anonymousHttp);

        // A null body maps to a status with both values null and the flag false.
        return status ?? new LauncherStatusDto(null, null, false);
    }

    public async Task<ChannelReleaseDto> GetChannelReleaseAsync(string slug, string channel, CancellationToken cancellationToken)
    {
        var dto = await GetAsync<ChannelReleaseDto>($"api/games/{Uri.EscapeDataString(slug)}/channels/{Uri.EscapeDataString(channel)}", cancellationToken);

        // Unlike the list methods, an empty body here is an error and is not replaced by a
        // default.
        return dto ?? throw new HttpRequestException("La Api devolvió una respuesta vacía.");
    }

    public async Task<IssuedTicketDto> RequestTicketAsync(string slug, string serverAddress, string channel, CancellationToken cancellationToken)
    {
        var request = new IssueTicketRequest(slug, serverAddress, channel);
        using HttpResponseMessage response = await _http.PostAsJsonAsync("api/tickets", request, Json, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new SessionExpiredException();
        }

        response.EnsureSuccessStatusCode();

        IssuedTicketDto? dto = await response.Content.ReadFromJsonAsync<IssuedTicketDto>(Json, cancellationToken);
        return dto ?? throw new HttpRequestException("La Api devolvió una respuesta vacía.");
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken, HttpClient? client = null)
    {
        using HttpResponseMessage response = await (client ?? _http).GetAsync(path, cancellationToken);

        // Solo el cliente autenticado cierra la sesión: el anónimo no tiene nada que cerrar.
        if (client is null && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new SessionExpiredException();
        }

        // Any other failure code, including a 401 from the anonymous client, throws
        // HttpRequestException here.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
    }
}
