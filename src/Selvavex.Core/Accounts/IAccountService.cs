using Selvavex.Core.Models;

namespace Selvavex.Core.Accounts;

/// <summary>
/// The account server as the account window sees it. Failures the server reports arrive as
/// <see cref="AccountServiceException"/>; network failures and time-outs as HttpClient raises them.
/// </summary>
public interface IAccountService
{
    Task<UsernameAvailability> CheckUsernameAvailabilityAsync(string username, CancellationToken cancellationToken);
    Task<RegistrationResult> RegisterAsync(string username, string email, string password);
    Task<AccountSession> LoginAsync(string username, string password);
    Task RequestPasswordResetAsync(string identity);
    Task<IReadOnlyList<KnownSystem>> GetKnownSystemsAsync(AccountSession session);
    Task SaveKnownSystemAsync(AccountSession session, string deviceId, string displayName);
    Task DeleteKnownSystemAsync(AccountSession session, Guid id);
}
