using System.Text.Json;

namespace Selvavex.Infrastructure.Storage;

/// <summary>
/// Keeps the passwords of known systems on this computer, per account username and device ID, in
/// one JSON file (username → device ID → password). Reads and writes of one store take turns, so a
/// read never sees a half-written file.
/// </summary>
public sealed class KnownSystemCredentialStore(string filePath)
{
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public async Task<string?> GetPasswordAsync(string username, string deviceId)
    {
        await _fileLock.WaitAsync();
        try
        {
            var passwords = await ReadAsync();
            return passwords.GetValueOrDefault(username)?.GetValueOrDefault(deviceId);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Stores the password, or removes the stored one when <paramref name="password"/> is null.</summary>
    public async Task SetPasswordAsync(string username, string deviceId, string? password)
    {
        await _fileLock.WaitAsync();
        try
        {
            var passwords = await ReadAsync();
            var accountPasswords = passwords.TryGetValue(username, out var existing) ? existing : passwords[username] = [];
            if (password is null) accountPasswords.Remove(deviceId);
            else accountPasswords[deviceId] = password;
            if (accountPasswords.Count == 0) passwords.Remove(username);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            await using var stream = File.Create(filePath);
            await JsonSerializer.SerializeAsync(stream, passwords);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public Task DeletePasswordAsync(string username, string deviceId) => SetPasswordAsync(username, deviceId, null);

    private async Task<Dictionary<string, Dictionary<string, string>>> ReadAsync()
    {
        if (!File.Exists(filePath)) return [];
        await using var stream = File.OpenRead(filePath);
        return await JsonSerializer.DeserializeAsync<Dictionary<string, Dictionary<string, string>>>(stream) ?? [];
    }
}
