/*
 * Wraps a REST messenger API over one shared HttpClient and keeps the access and refresh tokens
 * from login in memory. Public calls go through GetAsync or PostAsync, which send via
 * SendAuthorizedAsync and then turn the reply into a typed result with ReadAsync. On a 401 reply,
 * when a refresh token is held, the client asks auth/refresh for new tokens once and repeats the
 * original request with the new bearer header. Every path is resolved under ServerUrl plus a /v1/
 * segment.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Msg.WindowsClient.Models;

namespace Msg.WindowsClient.Services;

public sealed class MessengerApiClient
{
    private readonly HttpClient _http = new();
    /// <summary>
    /// Read each time a request is built, so a change applies from the next call on.
    /// </summary>
    public string ServerUrl { get; set; } = "https://api.messenger.example";
    public string? AccessToken { get; private set; }
    /// <summary>
    /// While this is null, a 401 reply is returned to the caller without any refresh attempt.
    /// </summary>
    private string? RefreshToken { get; set; }

    public async Task<TokenResponse> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        // Login uses the same authorized path, and before any login no Authorization header is
        // sent.
        TokenResponse tokens = await PostAsync<TokenResponse>("auth/login", new { email, password }, cancellationToken);
        SetTokens(tokens);
        return tokens;
    }
    public Task<List<ChatDto>> GetChatsAsync(CancellationToken cancellationToken = default)
        => GetAsync<List<ChatDto>>("chats", cancellationToken);
    public Task<List<MessageDto>> GetMessagesAsync(string chatId, CancellationToken cancellationToken = default)
        => GetAsync<List<MessageDto>>($"chats/{chatId}/messages", cancellationToken);
    public Task<MessageDto> SendMessageAsync(string chatId, string content, CancellationToken cancellationToken = default)
        => PostAsync<MessageDto>($"chats/{chatId}/messages", new { content }, cancellationToken);

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(HttpMethod.Get, path, null, ct);
        return await ReadAsync<T>(response, ct);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAuthorizedAsync(HttpMethod.Post, path, body, ct);
        return await ReadAsync<T>(response, ct);
    }

    private async Task<HttpResponseMessage> SendAuthorizedAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        HttpResponseMessage response = await SendAsync(method, path, body, ct);
        // Returns the first response unless it is 401, a refresh token exists and the refresh
        // succeeds. The retry happens at most once, and its result is returned whatever its
        // status.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || RefreshToken is null || !await RefreshAsync(ct))
            return response;
        // The body object is serialized again for the retry because each SendAsync builds a fresh
        // request.
        response.Dispose(); return await SendAsync(method, path, body, ct);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using HttpRequestMessage request = CreateRequest(method, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        return await _http.SendAsync(request, ct);
    }

    private async Task<bool> RefreshAsync(CancellationToken ct)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, new Uri(new Uri(ServerUrl.TrimEnd('/') + "/v1/"), "auth/refresh"));
            request.Content = JsonContent.Create(new { refreshToken = RefreshToken });
            using HttpResponseMessage response = await _http.SendAsync(request, ct);
            // A non-success status, or an HttpRequestException such as a network error or an empty
            // body, reports failure, so the caller keeps the original 401 response.
            if (!response.IsSuccessStatusCode) return false;
            var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(ct);
            SetTokens(tokens ?? throw new HttpRequestException("Сервер вернул пустой ответ."));
            return true;
        }
        catch (HttpRequestException) { return false; }
    }

    private void SetTokens(TokenResponse tokens)
    {
        AccessToken = tokens.AccessToken;
        RefreshToken = tokens.RefreshToken;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        // The base must end in a slash, because resolving a relative path replaces the last
        // segment otherwise and v1 would be lost. Example: a ServerUrl with a trailing slash and
        // path chats gives the base trimmed, then /v1/chats.
        HttpRequestMessage request = new(method, new Uri(new Uri(ServerUrl.TrimEnd('/') + "/v1/"), path));
        if (AccessToken is not null) request.Headers.Authorization = new("Bearer", AccessToken);
        return request;
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
        {
            // A non-success reply becomes an HttpRequestException whose message holds the numeric
            // status and the raw body text.
            throw new HttpRequestException($"Сервер вернул {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}");
        }
        // A JSON null body is treated as an error, so callers never receive a null result.
        return await response.Content.ReadFromJsonAsync<T>(ct)
            ?? throw new HttpRequestException("Сервер вернул пустой ответ.");
    }
}
