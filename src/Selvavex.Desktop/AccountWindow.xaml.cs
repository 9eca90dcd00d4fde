/*
 * Provides a dialog where a user signs in to or registers with the account service, manages that
 * account's list of known systems, and returns one chosen system to the caller. While `_session`
 * holds a live session the systems panel is shown; otherwise the authentication panel, with its
 * login and registration subpanels, is shown. Server calls in this window go through
 * RunServerActionAsync, which disables the window for the call and turns failures into status
 * text. Device passwords are kept per user and device in the credential store rather than on the
 * server. After DialogResult becomes true, the caller reads Selection, and Session tells it which
 * login to keep.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using Selvavex.Core.Accounts;
using Selvavex.Core.Models;
using Selvavex.Infrastructure.Storage;

namespace Selvavex.Desktop;

/// <summary>
/// Password is null when nothing is stored for the device; ConnectImmediately is true for a
/// double-click in the list and false for the use button.
/// </summary>
public sealed record AccountWindowSelection(string DeviceId, string? Password, bool ConnectImmediately);

public partial class AccountWindow : Window
{
    private readonly IAccountService _accountService;
    private readonly KnownSystemCredentialStore _credentialStore;
    /// <summary>
    /// Bound once as ItemsSource in the constructor, so LoadKnownSystemsAsync refills this same
    /// instance and the list updates without rebinding.
    /// </summary>
    private readonly ObservableCollection<KnownSystem> _knownSystems = [];
    /// <summary>
    /// Null means signed out; it is set by the constructor or a login, and cleared on logout or
    /// when an expired session is found at load.
    /// </summary>
    private AccountSession? _session;
    /// <summary>
    /// Replaced on every username keystroke so that only the newest availability check can still
    /// update the form.
    /// </summary>
    private CancellationTokenSource? _usernameCheckCancellation;
    /// <summary>
    /// True only after the server confirmed the current trimmed username; each text change resets
    /// it first, so an old confirmation cannot enable registration.
    /// </summary>
    private bool _usernameAvailable;

    public AccountWindow(IAccountService accountService, KnownSystemCredentialStore credentialStore, AccountSession? session = null)
    {
        InitializeComponent();
        _accountService = accountService;
        _credentialStore = credentialStore;
        _session = session;
        KnownSystemsList.ItemsSource = _knownSystems;
        // The session check waits for Loaded so that it can switch panels and run an awaited list
        // load after the window exists.
        Loaded += AccountWindow_Loaded;
    }

    /// <summary>
    /// Stays null unless a system was chosen through SelectSystemAsync.
    /// </summary>
    public AccountWindowSelection? Selection { get; private set; }
    public AccountSession? Session => _session;

    private async void AccountWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Uses <= so a session whose ExpiresAt equals the current time counts as expired; the
        // session is dropped and the authentication panel stays visible.
        if (_session is null || _session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _session = null;
            return;
        }

        AuthenticationPanel.Visibility = Visibility.Collapsed;
        SystemsPanel.Visibility = Visibility.Visible;
        SignedInText.Text = $"Angemeldet als {_session.Username}";
        // If loading the list fails, the systems panel stays shown and the status line shows the
        // error text instead of the success message.
        await RunServerActionAsync(async () =>
        {
            await LoadKnownSystemsAsync();
            StatusText.Text = "Anmeldung weiterhin aktiv.";
        });
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove is only valid while the left button is held, hence the button-state check.
            DragMove();
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await LoginAsync();
    private async void Register_Click(object sender, RoutedEventArgs e) => await RegisterAsync();

    private void ShowRegistration_Click(object sender, RoutedEventArgs e)
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        RegistrationPanel.Visibility = Visibility.Visible;
        RegistrationUsernameTextBox.Focus();
        StatusText.Text = string.Empty;
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling here stops a pending availability check from changing the form after the user
        // has left registration.
        _usernameCheckCancellation?.Cancel();
        RegistrationPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        LoginUsernameTextBox.Focus();
        StatusText.Text = string.Empty;
    }

    private async void RegistrationUsernameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _usernameCheckCancellation?.Cancel();
        _usernameCheckCancellation?.Dispose();
        _usernameCheckCancellation = new CancellationTokenSource();
        var cancellationToken = _usernameCheckCancellation.Token;
        var username = RegistrationUsernameTextBox.Text.Trim();
        // Clears availability before any validation, so the register button turns off right away
        // for every edit, even one that makes the name invalid.
        _usernameAvailable = false;
        UpdateRegisterButton();

        if (!IsValidUsername(username))
        {
            // An empty box shows no hint, while any other invalid name shows the rule; for example
            // "ab" has length 2 and gets the rule text.
            UsernameAvailabilityText.Text = username.Length == 0
                ? string.Empty
                : "Benutzername: 3–64 Zeichen; erlaubt sind Buchstaben, Zahlen, Punkt, Minus und Unterstrich.";
            UsernameAvailabilityText.Foreground = Brushes.Firebrick;
            return;
        }

        UsernameAvailabilityText.Text = "Benutzername wird geprüft …";
        // Neutral grey for the pending state, the same colour the password hint uses when both
        // fields are empty.
        UsernameAvailabilityText.Foreground = new SolidColorBrush(Color.FromRgb(97, 116, 119));

        try
        {
            // Debounce: a keystroke within 350 ms cancels this delay, so quick typing sends only
            // one request, for the last value.
            await Task.Delay(350, cancellationToken);
            var availability = await _accountService.CheckUsernameAvailabilityAsync(username, cancellationToken);
            // Drops the answer if a newer check started or the box no longer holds the same
            // trimmed name, compared ordinally, so a late reply cannot mark a different name
            // available.
            if (cancellationToken.IsCancellationRequested ||
                !string.Equals(username, RegistrationUsernameTextBox.Text.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            _usernameAvailable = availability.Available;
            // A message from the server takes precedence over the local default texts.
            UsernameAvailabilityText.Text = availability.Message ?? (availability.Available
                ? "Benutzername ist verfügbar."
                : "Benutzername ist bereits vergeben.");
            UsernameAvailabilityText.Foreground = availability.Available ? Brushes.SeaGreen : Brushes.Firebrick;
            UpdateRegisterButton();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer username input canceled this check; a time-out inside the service is shown below.
        }
        catch (Exception exception) when (exception is AccountServiceException or HttpRequestException or TaskCanceledException)
        {
            // A service time-out arrives here as TaskCanceledException, because the earlier filter
            // only matches when this check's own token was cancelled.
            UsernameAvailabilityText.Text = "Verfügbarkeit konnte nicht geprüft werden.";
            UsernameAvailabilityText.Foreground = Brushes.Firebrick;
        }
    }

    private void RegistrationPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        var password = RegistrationPasswordInput.Password;
        var repeated = RegistrationPasswordRepeatInput.Password;
        var valid = IsValidRegistrationPassword(password);
        var matches = password.Length > 0 && password == repeated;
        // Grey while both fields are empty; otherwise green only when the password meets the rules
        // and equals the repeat, so "abc" against an empty repeat turns red.
        PasswordRequirementText.Foreground = password.Length == 0 && repeated.Length == 0
            ? new SolidColorBrush(Color.FromRgb(97, 116, 119))
            : valid && matches ? Brushes.SeaGreen : Brushes.Firebrick;
        UpdateRegisterButton();
    }

    /// <summary>
    /// Email validity is recomputed inside UpdateRegisterButton rather than stored.
    /// </summary>
    private void RegistrationEmailTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateRegisterButton();

    private async void RequestPasswordReset_Click(object sender, RoutedEventArgs e)
    {
        var identity = PasswordResetIdentityTextBox.Text.Trim();
        // The input may be a username or an email address; after a successful call the same status
        // text is shown regardless of which account, if any, matched.
        if (string.IsNullOrWhiteSpace(identity))
        {
            StatusText.Text = "Bitte Benutzername oder E-Mail-Adresse eingeben.";
            return;
        }

        await RunServerActionAsync(async () =>
        {
            await _accountService.RequestPasswordResetAsync(identity);
            PasswordResetIdentityTextBox.Clear();
            StatusText.Text = "Falls ein passendes bestätigtes Konto existiert, wurde ein Rücksetzungslink per E-Mail versendet.";
        });
    }

    private async Task LoginAsync()
    {
        var username = LoginUsernameTextBox.Text.Trim();
        var password = LoginPasswordInput.Password;
        // The username is trimmed but the password is not, so spaces in it are kept; a password of
        // spaces alone passes this check.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            StatusText.Text = "Bitte Benutzername und Passwort vollständig eingeben.";
            return;
        }

        await RunServerActionAsync(async () =>
        {
            // If LoginAsync throws, none of the following steps run, and `_session` keeps its
            // earlier value.
            _session = await _accountService.LoginAsync(username, password);
            AuthenticationPanel.Visibility = Visibility.Collapsed;
            SystemsPanel.Visibility = Visibility.Visible;
            SignedInText.Text = $"Angemeldet als {_session.Username}";
            LoginPasswordInput.Clear();
            await LoadKnownSystemsAsync();
            StatusText.Text = "Anmeldung erfolgreich.";
        });
    }

    private async Task RegisterAsync()
    {
        var username = RegistrationUsernameTextBox.Text.Trim();
        var email = RegistrationEmailTextBox.Text.Trim();
        var password = RegistrationPasswordInput.Password;
        var repeated = RegistrationPasswordRepeatInput.Password;

        // Repeats every condition that gates the register button, in a fixed order, and reports
        // only the first one that fails.
        if (!IsValidUsername(username))
        {
            StatusText.Text = "Bitte einen gültigen und verfügbaren Benutzernamen wählen.";
            return;
        }
        if (!_usernameAvailable)
        {
            StatusText.Text = "Der Benutzername muss zuerst als verfügbar bestätigt werden.";
            return;
        }
        if (!System.Net.Mail.MailAddress.TryCreate(email, out _))
        {
            StatusText.Text = "Bitte eine gültige E-Mail-Adresse eingeben.";
            return;
        }
        if (!IsValidRegistrationPassword(password))
        {
            StatusText.Text = "Das Passwort benötigt mindestens 10 Zeichen, einen Buchstaben, eine Zahl und ein Sonderzeichen.";
            return;
        }
        if (!string.Equals(password, repeated, StringComparison.Ordinal))
        {
            StatusText.Text = "Die beiden Passwörter stimmen nicht überein.";
            return;
        }

        await RunServerActionAsync(async () =>
        {
            // The login box is filled with the username the server returns, so the user can sign
            // in right after confirming the email.
            var result = await _accountService.RegisterAsync(username, email, password);
            LoginUsernameTextBox.Text = result.Username;
            RegistrationUsernameTextBox.Clear();
            RegistrationEmailTextBox.Clear();
            RegistrationPasswordInput.Clear();
            RegistrationPasswordRepeatInput.Clear();
            RegistrationPanel.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
            StatusText.Text = $"Bestätigungs-E-Mail an {result.Email} versendet. Bitte den Link öffnen und danach anmelden.";
        });
    }

    private async void SaveSystem_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        // Reduces the input to its digits, so a formatted entry with spaces or separators is
        // accepted as long as the digits form a valid ID.
        var deviceId = DeviceIdFormatter.DigitsOnly(DeviceIdTextBox.Text);
        var displayName = DisplayNameTextBox.Text.Trim();
        // The display name must be 1 to 80 characters after trimming.
        if (!DeviceIdFormatter.IsValid(deviceId) || displayName.Length is < 1 or > 80)
        {
            StatusText.Text = "Bitte eine gültige zwölfstellige ID und einen Namen eingeben.";
            return;
        }

        await RunServerActionAsync(async () =>
        {
            // The server record is saved before the local password, so a failed server call leaves
            // the stored password untouched.
            await _accountService.SaveKnownSystemAsync(_session, deviceId, displayName);
            // When the checkbox is unchecked, null is passed instead of the typed password.
            await _credentialStore.SetPasswordAsync(_session.Username, deviceId, SaveSystemPasswordCheckBox.IsChecked == true
                ? SystemPasswordInput.Password : null);
            await LoadKnownSystemsAsync();
            DeviceIdTextBox.Clear();
            DisplayNameTextBox.Clear();
            SystemPasswordInput.Clear();
            SaveSystemPasswordCheckBox.IsChecked = false;
            StatusText.Text = "System wurde gespeichert.";
        });
    }

    private async void DeleteSystem_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || KnownSystemsList.SelectedItem is not KnownSystem selected) return;
        await RunServerActionAsync(async () =>
        {
            // The server entry is addressed by its Id, while the local password is keyed by
            // username and DeviceId.
            await _accountService.DeleteKnownSystemAsync(_session, selected.Id);
            await _credentialStore.DeletePasswordAsync(_session.Username, selected.DeviceId);
            await LoadKnownSystemsAsync();
            StatusText.Text = "System wurde entfernt.";
        });
    }

    private async void UseSystem_Click(object sender, RoutedEventArgs e) => await SelectSystemAsync(false);
    private async void KnownSystemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await SelectSystemAsync(true);

    private async Task SelectSystemAsync(bool connectImmediately)
    {
        if (_session is null || KnownSystemsList.SelectedItem is not KnownSystem selected) return;
        var storedPassword = await _credentialStore.GetPasswordAsync(_session.Username, selected.DeviceId);
        Selection = new AccountWindowSelection(selected.DeviceId, storedPassword, connectImmediately);
        // Setting DialogResult on a window shown with ShowDialog closes it and hands the result to
        // the caller.
        DialogResult = true;
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Signs out locally only: no server call is made, and every field and panel is reset to
        // the login view.
        _session = null;
        _knownSystems.Clear();
        DeviceIdTextBox.Clear();
        DisplayNameTextBox.Clear();
        SystemPasswordInput.Clear();
        SaveSystemPasswordCheckBox.IsChecked = false;
        SystemsPanel.Visibility = Visibility.Collapsed;
        AuthenticationPanel.Visibility = Visibility.Visible;
        RegistrationPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        StatusText.Text = "Abgemeldet.";
    }

    private async void KnownSystemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var hasSelection = KnownSystemsList.SelectedItem is KnownSystem;
        UseSystemButton.IsEnabled = hasSelection;
        DeleteSystemButton.IsEnabled = hasSelection;
        if (KnownSystemsList.SelectedItem is KnownSystem selected)
        {
            // Copies the selected entry into the edit fields, showing the ID in its formatted
            // form.
            DeviceIdTextBox.Text = DeviceIdFormatter.Format(selected.DeviceId);
            DisplayNameTextBox.Text = selected.DisplayName;
            if (_session is not null)
            {
                // This await can finish after the selection has moved on; such a read is dropped, so
                // the password shown always belongs to the item selected now.
                var storedPassword = await _credentialStore.GetPasswordAsync(_session.Username, selected.DeviceId);
                if (!Equals(KnownSystemsList.SelectedItem, selected)) return;
                SystemPasswordInput.Password = storedPassword ?? string.Empty;
                SaveSystemPasswordCheckBox.IsChecked = storedPassword is not null;
            }
        }
    }

    /// <summary>
    /// The old list is cleared only after the fetch succeeds, so a failed request leaves the
    /// previous entries visible.
    /// </summary>
    private async Task LoadKnownSystemsAsync()
    {
        if (_session is null) return;
        var systems = await _accountService.GetKnownSystemsAsync(_session);
        _knownSystems.Clear();
        foreach (var system in systems) _knownSystems.Add(system);
    }

    private async Task RunServerActionAsync(Func<Task> action)
    {
        try
        {
            // Disabling the whole window blocks every control, so a second request cannot start
            // while one is running.
            IsEnabled = false;
            StatusText.Text = "Serveranfrage läuft …";
            await action();
        }
        catch (AccountServiceException exception)
        {
            StatusText.Text = exception.Message;
        }
        catch (HttpRequestException)
        {
            // Tells the user the server cannot be reached and that use without an account remains
            // possible.
            StatusText.Text = "Der GARMERIX-Server ist derzeit nicht erreichbar. Die Nutzung ohne Konto bleibt möglich.";
        }
        catch (TaskCanceledException)
        {
            // Catching TaskCanceledException before the general handler gives time-outs their own
            // message.
            StatusText.Text = "Die Serveranfrage hat zu lange gedauert. Bitte später erneut versuchen.";
        }
        catch (Exception)
        {
            // A malformed or unexpected response must not close/crash the window.
            StatusText.Text = "Die Serverantwort konnte nicht verarbeitet werden. GARMERIX bleibt geöffnet; bitte erneut versuchen.";
        }
        finally
        {
            // Runs on success and on every caught error, so the window never stays disabled.
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Username validity is not checked directly here, because `_usernameAvailable` only becomes
    /// true after a name has passed IsValidUsername.
    /// </summary>
    private void UpdateRegisterButton() =>
        RegisterButton.IsEnabled = _usernameAvailable &&
            System.Net.Mail.MailAddress.TryCreate(RegistrationEmailTextBox.Text.Trim(), out _) &&
            IsValidRegistrationPassword(RegistrationPasswordInput.Password) &&
            RegistrationPasswordInput.Password == RegistrationPasswordRepeatInput.Password;

    /// <summary>
    /// Allows only ASCII letters and digits plus '-', '.' and '_', with a length of 3 to 64;
    /// "max.m" passes, while a name containing 'ö' fails because that letter is not ASCII.
    /// </summary>
    private static bool IsValidUsername(string username) =>
        username.Length is >= 3 and <= 64 &&
        username.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    /// <summary>
    /// Needs at least 10 characters, with a letter, a digit, and one character that is neither,
    /// such as a space or '!'; "abcdefghi1!" passes, while "abcdefghij1" fails because it has no
    /// special character.
    /// </summary>
    private static bool IsValidRegistrationPassword(string password) =>
        password.Length >= 10 && password.Any(char.IsLetter) && password.Any(char.IsDigit) && password.Any(character => !char.IsLetterOrDigit(character));
}
