/*
 * Runs HttpAccountService against the account server that WebApplicationFactory hosts in memory,
 * whose client already has that server as BaseAddress. Through the class fixture, all tests in the
 * class share one server instance, so accounts outlive a single test. SignedInAsync therefore
 * registers a fresh random name every time, while Register_takes_a_free_name needs its fixed name
 * to be registered nowhere else. Failures are compared by exact German message, so changing a
 * server text breaks these tests.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Selvavex.Core.Accounts;
using Selvavex.Infrastructure.Accounts;

namespace Selvavex.Tests;

/// <summary>The window's jobs through HttpAccountService against the account-server stand-in.</summary>
public sealed class HttpAccountServiceTests(WebApplicationFactory<Program> server) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Eleven characters long; every registration here depends on the server accepting it.
    /// </summary>
    private const string Password = "geheim-123!";
    private readonly HttpAccountService _service = new(server.CreateClient());

    private async Task<AccountSession> SignedInAsync()
    {
        // The name is "u" plus 32 hex digits, cut to 20 characters, so it holds only letters and
        // digits and practically never repeats.
        var username = $"u{Guid.NewGuid():N}"[..20];
        await _service.RegisterAsync(username, $"{username}@example.org", Password);
        return await _service.LoginAsync(username, Password);
    }

    [Fact]
    public async Task Register_takes_a_free_name()
    {
        Assert.True((await _service.CheckUsernameAvailabilityAsync("neue.nutzerin", CancellationToken.None)).Available);
        var result = await _service.RegisterAsync("neue.nutzerin", "neu@example.org", Password);
        Assert.Equal(new RegistrationResult("neue.nutzerin", "neu@example.org"), result);
        Assert.False((await _service.CheckUsernameAvailabilityAsync("neue.nutzerin", CancellationToken.None)).Available);
    }

    [Fact]
    public async Task Signed_in_account_lists_saves_renames_and_deletes_known_systems()
    {
        var session = await SignedInAsync();
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Empty(await _service.GetKnownSystemsAsync(session));

        await _service.SaveKnownSystemAsync(session, "123456789012", "Büro");
        // Saving the same device ID a second time must rename the entry, so exactly one system
        // remains, carrying the second name.
        await _service.SaveKnownSystemAsync(session, "123456789012", "Werkstatt");
        var system = Assert.Single(await _service.GetKnownSystemsAsync(session));
        Assert.Equal(("123456789012", "Werkstatt"), (system.DeviceId, system.DisplayName));

        // Deletion uses the Id the server assigned, read back from the list, not the device ID.
        await _service.DeleteKnownSystemAsync(session, system.Id);
        Assert.Empty(await _service.GetKnownSystemsAsync(session));
    }

    [Fact]
    public async Task Password_reset_is_accepted_whether_or_not_an_account_matches()
    {
        var session = await SignedInAsync();
        await _service.RequestPasswordResetAsync(session.Username);
        // An identity that matches no account must succeed too, so the call doesn't reveal whether
        // an account exists.
        await _service.RequestPasswordResetAsync("niemand@example.org");
    }

    [Fact]
    public async Task Failures_reach_the_window_as_it_expects()
    {
        var session = await SignedInAsync();
        var wrongPassword = await Assert.ThrowsAsync<AccountServiceException>(() => _service.LoginAsync(session.Username, "falsch-123!"));
        Assert.Equal("Benutzername oder Passwort ist falsch.", wrongPassword.Message);
        var taken = await Assert.ThrowsAsync<AccountServiceException>(() => _service.RegisterAsync(session.Username, "x@example.org", Password));
        Assert.Equal("Dieser Benutzername ist bereits vergeben.", taken.Message);
        // The with-copy carries a token the server never issued, and it must be refused with the
        // same message as an expired one.
        var unknownToken = await Assert.ThrowsAsync<AccountServiceException>(() => _service.GetKnownSystemsAsync(session with { AccessToken = "unbekannt" }));
        Assert.Equal("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.", unknownToken.Message);
        var unknownSystem = await Assert.ThrowsAsync<AccountServiceException>(() => _service.DeleteKnownSystemAsync(session, Guid.NewGuid()));
        Assert.Equal("Dieses System ist nicht bekannt.", unknownSystem.Message);

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, which HttpClient
        // may raise for a cancelled token.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.CheckUsernameAvailabilityAsync(session.Username, new CancellationToken(canceled: true)));
        // Nothing is expected to listen on loopback port 1, so the connection fails with
        // HttpRequestException, which the service passes on unwrapped.
        var absent = new HttpAccountService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });
        await Assert.ThrowsAsync<HttpRequestException>(() => absent.LoginAsync(session.Username, Password));
    }
}
