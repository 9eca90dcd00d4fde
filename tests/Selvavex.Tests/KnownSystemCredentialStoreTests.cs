/*
 * Each test instance gets its own new folder under the temp path, deleted in Dispose, so runs
 * never see each other's files. The test writes through one store, then reads through new stores
 * on the same file, which shows the data lives in the file and not in memory. It removes entries
 * both by setting a null password and through DeletePasswordAsync.
 */
using Selvavex.Infrastructure.Storage;

namespace Selvavex.Tests;

public sealed class KnownSystemCredentialStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Keeps_a_password_per_user_and_device_across_stores_until_removed()
    {
        // The "nested" folder doesn't exist yet, so the first SetPasswordAsync has to create it.
        var file = Path.Combine(_folder, "nested", "passwords.json");
        var store = new KnownSystemCredentialStore(file);
        Assert.Null(await store.GetPasswordAsync("alice", "123456789012"));

        await store.SetPasswordAsync("alice", "123456789012", "geheim");
        await store.SetPasswordAsync("alice", "999999999999", "anderes");
        Assert.Equal("geheim", await store.GetPasswordAsync("alice", "123456789012"));
        // A different user with the same device ID gets nothing, because passwords are kept per
        // username.
        Assert.Null(await store.GetPasswordAsync("bob", "123456789012"));

        var reopened = new KnownSystemCredentialStore(file);
        Assert.Equal("geheim", await reopened.GetPasswordAsync("alice", "123456789012"));

        await reopened.SetPasswordAsync("alice", "123456789012", null);
        Assert.Null(await reopened.GetPasswordAsync("alice", "123456789012"));
        await reopened.DeletePasswordAsync("alice", "999999999999");
        Assert.Null(await new KnownSystemCredentialStore(file).GetPasswordAsync("alice", "999999999999"));
    }
}
