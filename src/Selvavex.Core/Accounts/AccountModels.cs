namespace Selvavex.Core.Accounts;

/// <summary>A signed-in account; the access token is sent with every known-system call.</summary>
public sealed record AccountSession(string Username, string AccessToken, DateTimeOffset ExpiresAt);

public sealed record UsernameAvailability(bool Available, string? Message);

public sealed record RegistrationResult(string Username, string Email);

/// <summary>A failure the account server reported; the message is German text shown to the user as it is.</summary>
public sealed class AccountServiceException(string message) : Exception(message);
