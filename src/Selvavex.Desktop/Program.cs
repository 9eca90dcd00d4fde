using System.IO;
using System.Net.Http;
using Selvavex.Infrastructure.Accounts;
using Selvavex.Infrastructure.Storage;

namespace Selvavex.Desktop;

public static class Program
{
    /// <summary>
    /// Opens the account window against the server at the first argument (else the local one) and
    /// writes the chosen device ID and whether to connect at once; the password is never written.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        using var httpClient = new HttpClient { BaseAddress = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/") };
        var credentialStore = new KnownSystemCredentialStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvavex", "known-system-passwords.json"));
        var window = new AccountWindow(new HttpAccountService(httpClient), credentialStore);
        if (window.ShowDialog() == true && window.Selection is { } selection)
        {
            Console.WriteLine($"{selection.DeviceId} {(selection.ConnectImmediately ? "verbinden" : "auswählen")}");
        }
    }
}
