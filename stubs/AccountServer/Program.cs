// Stand-in for the account server, which can't be had here: an in-memory minimal API on the
// contract that HttpAccountService speaks. It sends no mail; the mails it would send go to the console.
using System.Net.Mail;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var gate = new object();
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new Dictionary<string, (string Username, DateTimeOffset ExpiresAt)>();
var sessionLifetime = TimeSpan.FromHours(1);
const string SessionExpired = "Die Anmeldung ist abgelaufen. Bitte erneut anmelden.";

static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
static bool IsValidUsername(string? username) =>
    username is { Length: >= 3 and <= 64 } && username.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
string Link(HttpRequest request, string kind) => $"{request.Scheme}://{request.Host}/{kind}/{NewToken()}";

// The account that the request's bearer token belongs to, or null for a missing, unknown or expired token.
Account? Authenticate(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
    if (!sessions.TryGetValue(token, out var session)) return null;
    if (session.ExpiresAt > DateTimeOffset.UtcNow) return accounts[session.Username];
    sessions.Remove(token);
    return null;
}

app.MapGet("/api/usernames/{username}/availability", (string username) =>
{
    lock (gate)
    {
        if (!IsValidUsername(username))
            return Results.Ok(new { available = false, message = "Benutzername: 3–64 Zeichen; erlaubt sind Buchstaben, Zahlen, Punkt, Minus und Unterstrich." });
        return Results.Ok(new { available = !accounts.ContainsKey(username), message = (string?)null });
    }
});

app.MapPost("/api/accounts", (RegistrationRequest body, HttpRequest request) =>
{
    if (!IsValidUsername(body.Username) || !MailAddress.TryCreate(body.Email, out _) || body.Password is not { Length: >= 10 })
        return Error(400, "Bitte einen gültigen Benutzernamen, eine E-Mail-Adresse und ein Passwort mit mindestens 10 Zeichen angeben.");
    lock (gate)
    {
        if (accounts.ContainsKey(body.Username!)) return Error(409, "Dieser Benutzername ist bereits vergeben.");
        accounts[body.Username!] = new Account(body.Username!, body.Email!, body.Password);
    }
    Console.WriteLine($"Mail an {body.Email}: Konto {body.Username} bestätigen: {Link(request, "confirm")}");
    return Results.Created($"/api/accounts/{body.Username}", new { username = body.Username, email = body.Email });
});

app.MapPost("/api/sessions", (LoginRequest body) =>
{
    lock (gate)
    {
        if (body.Username is null || !accounts.TryGetValue(body.Username, out var account) || account.Password != body.Password)
            return Error(401, "Benutzername oder Passwort ist falsch.");
        var token = NewToken();
        var expiresAt = DateTimeOffset.UtcNow + sessionLifetime;
        sessions[token] = (account.Username, expiresAt);
        return Results.Ok(new { username = account.Username, accessToken = token, expiresAt });
    }
});

app.MapPost("/api/password-resets", (PasswordResetRequest body, HttpRequest request) =>
{
    Account? account;
    lock (gate)
    {
        account = accounts.Values.FirstOrDefault(candidate =>
            string.Equals(candidate.Username, body.Identity, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate.Email, body.Identity, StringComparison.OrdinalIgnoreCase));
    }
    if (account is not null) Console.WriteLine($"Mail an {account.Email}: Passwort von {account.Username} zurücksetzen: {Link(request, "reset")}");
    return Results.Accepted();
});

app.MapGet("/api/known-systems", (HttpRequest request) =>
{
    lock (gate)
    {
        var account = Authenticate(request);
        return account is null ? Error(401, SessionExpired) : Results.Ok(account.Systems.ToList());
    }
});

app.MapPut("/api/known-systems/{deviceId}", (string deviceId, KnownSystemRequest body, HttpRequest request) =>
{
    if (deviceId.Length != 12 || !deviceId.All(char.IsAsciiDigit) || body.DisplayName?.Trim() is not { Length: >= 1 and <= 80 } displayName)
        return Error(400, "Bitte eine gültige zwölfstellige ID und einen Namen angeben.");
    lock (gate)
    {
        var account = Authenticate(request);
        if (account is null) return Error(401, SessionExpired);
        var index = account.Systems.FindIndex(system => system.DeviceId == deviceId);
        if (index < 0) account.Systems.Add(new KnownSystem(Guid.NewGuid(), deviceId, displayName));
        else account.Systems[index] = account.Systems[index] with { DisplayName = displayName };
        return Results.NoContent();
    }
});

app.MapDelete("/api/known-systems/{id:guid}", (Guid id, HttpRequest request) =>
{
    lock (gate)
    {
        var account = Authenticate(request);
        if (account is null) return Error(401, SessionExpired);
        return account.Systems.RemoveAll(system => system.Id == id) > 0 ? Results.NoContent() : Error(404, "Dieses System ist nicht bekannt.");
    }
});

app.Run();

sealed record Account(string Username, string Email, string Password)
{
    public List<KnownSystem> Systems { get; } = [];
}

sealed record KnownSystem(Guid Id, string DeviceId, string DisplayName);
sealed record RegistrationRequest(string? Username, string? Email, string? Password);
sealed record LoginRequest(string? Username, string? Password);
sealed record PasswordResetRequest(string? Identity);
sealed record KnownSystemRequest(string? DisplayName);
