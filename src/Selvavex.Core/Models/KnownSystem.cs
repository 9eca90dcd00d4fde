namespace Selvavex.Core.Models;

/// <summary>A system the account knows: the server's record Id, its twelve-digit device ID and a name.</summary>
public sealed record KnownSystem(Guid Id, string DeviceId, string DisplayName);
