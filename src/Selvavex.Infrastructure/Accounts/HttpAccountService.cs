/*
 * Each public method sends one request with a path relative to the client's BaseAddress. It then
 * hands the response to ReadAsync when the method returns data, or to EnsureSuccessAsync when it
 * doesn't. The three known-system calls go through SendAsync, which adds the session's token, and
 * the other four send no token. A non-success status becomes AccountServiceException carrying the
 * server's JSON message field, or a German fallback with the status code. Only the username check
 * can be cancelled.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Selvavex.Core.Accounts;
using Selvavex.Core.Models;

namespace Selvavex.Infrastructure.Accounts;

/// <summary>
/// The account server over HTTP and JSON; <paramref name="httpClient"/>'s BaseAddress is the
/// server. A refused request becomes <see cref="AccountServiceException"/> with the server's
/// message; network failures and time-outs are left as HttpClient raises them.
/// </summary>
public sealed class HttpAccountService(HttpClient httpClient) : IAccountService
{
    public async Task<UsernameAvailability> CheckUsernameAvailabilityAsync(string username, CancellationToken cancellationToken)
    {
        // Escaping keeps the name a single path segment, so "a/b" is sent as "a%2Fb".
        using var response = await httpClient.GetAsync($"api/usernames/{Uri.EscapeDataString(username)}/availability", cancellationToken);
        return await ReadAsync<UsernameAvailability>(response, cancellationToken);
    }

    public async Task<RegistrationResult> RegisterAsync(string username, string email, string password)
    {
        // PostAsJsonAsync uses the web JSON defaults, so the body goes out in camelCase as
        // {"username":…,"email":…,"password":…}.
        using var response = await httpClient.PostAsJsonAsync("api/accounts", new { username, email, password });
        return await ReadAsync<RegistrationResult>(response);
    }

    public async Task<AccountSession> LoginAsync(string username, string password)
    {
        // The web defaults also match property names case-insensitively when reading, so the
        // server's accessToken and expiresAt fill the record.
        using var response = await httpClient.PostAsJsonAsync("api/sessions", new { username, password });
        return await ReadAsync<AccountSession>(response);
    }

    public async Task RequestPasswordResetAsync(string identity)
    {
        using var response = await httpClient.PostAsJsonAsync("api/password-resets", new { identity });
        await EnsureSuccessAsync(response);
    }

    public async Task<IReadOnlyList<KnownSystem>> GetKnownSystemsAsync(AccountSession session)
    {
        using var response = await SendAsync(session, HttpMethod.Get, "api/known-systems");
        // A literal JSON null body becomes the empty-answer exception in ReadAsync, while an empty
        // array gives an empty list.
        return await ReadAsync<List<KnownSystem>>(response);
    }

    public async Task SaveKnownSystemAsync(AccountSession session, string deviceId, string displayName)
    {
        using var response = await SendAsync(session, HttpMethod.Put, $"api/known-systems/{Uri.EscapeDataString(deviceId)}",
            JsonContent.Create(new { displayName }));
        await EnsureSuccessAsync(response);
    }

    public async Task DeleteKnownSystemAsync(AccountSession session, Guid id)
    {
        using var response = await SendAsync(session, HttpMethod.Delete, $"api/known-systems/{id}");
        await EnsureSuccessAsync(response);
    }

    private Task<HttpResponseMessage> SendAsync(AccountSession session, HttpMethod method, string path, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        // The header is set on each request rather than on the shared HttpClient, so one client
        // can serve any session.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return httpClient.SendAsync(request);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        // The status is checked before parsing, so an error body is never deserialized as T.
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new AccountServiceException("Der Server hat eine leere Antwort gesendet.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        // Any 2xx status passes, and for callers other than ReadAsync the body is then never read.
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        try
        {
            message = (await response.Content.ReadFromJsonAsync<ErrorBody>(cancellationToken))?.Message;
        }
        catch (JsonException)
        {
            // No JSON body: the fallback below is shown instead.
        }
        // A 409 with {"message":"X"} throws "X", while a 500 with a missing or blank message
        // throws the fallback ending "(Status 500)."
        throw new AccountServiceException(string.IsNullOrWhiteSpace(message)
            ? $"Der Server hat die Anfrage abgelehnt (Status {(int)response.StatusCode})."
            : message);
    }

    private sealed record ErrorBody(string? Message);
}
