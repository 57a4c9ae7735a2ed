/*
 * Presents a sign-in window that either logs in with an identity, a password and an optional
 * two-factor code through the auth service, or resumes a stored session after re-verifying its
 * token. On open it rebuilds a clickable list of stored accounts, each with an avatar fetched in
 * the background and a letter shown until the avatar loads. Both paths save the resulting session,
 * then hand it to the supplied callback and close the window, at most once. Closing cancels a
 * shared token source, which stops pending logins, verifications and avatar downloads.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ValviRo.Launcher.Configuration;
using ValviRo.Launcher.Services;

namespace ValviRo.Launcher;

public sealed partial class LoginWindow : Window
{
    /// <summary>
    /// Shared by every window instance, with a five-second timeout so a slow avatar host only
    /// delays the fallback letter.
    /// </summary>
    private static readonly HttpClient AvatarHttp = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly LauncherConfig _config;
    private readonly AzuriomAuthService _azuriom;
    private readonly SessionStore _sessionStore;
    private readonly Action<AzuriomLoginResult> _authenticated;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set by Complete so the callback fires once even if a password login and a saved-account
    /// login both finish.
    /// </summary>
    private bool _completed;

    public LoginWindow(LauncherConfig config, AzuriomAuthService azuriom, SessionStore sessionStore, Action<AzuriomLoginResult> authenticated, string? suggestedIdentity = null)
    {
        InitializeComponent();
        _config = config;
        _azuriom = azuriom;
        _sessionStore = sessionStore;
        _authenticated = authenticated;
        IdentityBox.Text = suggestedIdentity;
        Opened += async (_, _) => await RefreshAccountsAsync();
        // Cancelling here makes every pending await that uses _lifetime.Token stop once the window
        // is dismissed.
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async void Login(object? sender, RoutedEventArgs e)
    {
        // Only the identity and password are required; the two-factor text is sent as it is and is
        // empty until that box has been shown.
        if (string.IsNullOrWhiteSpace(IdentityBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Text))
        {
            LoginHint.Text = "Renseignez votre e-mail/pseudo et votre mot de passe.";
            return;
        }

        try
        {
            // Disabled during the request to prevent parallel logins; the finally block re-enables
            // it on every outcome, including the early returns below.
            LoginButton.IsEnabled = false;
            LoginHint.Text = "Connexion à ObroRen…";
            var result = await _azuriom.LoginAsync(IdentityBox.Text.Trim(), PasswordBox.Text, TwoFactorBox.Text?.Trim(), _lifetime.Token);
            // A first attempt without a code reveals the two-factor box; the next click sends the
            // identity and password again, this time with the code.
            if (result.RequiresTwoFactor)
            {
                TwoFactorBox.IsVisible = true;
                LoginHint.Text = "Saisissez votre code de double authentification.";
                return;
            }
            if (!result.IsSuccess)
            {
                LoginHint.Text = result.Message ?? "Identifiants incorrects.";
                return;
            }
            // Saved before completing, so the account shows in the saved list the next time the
            // window opens.
            await _sessionStore.SaveAsync(result, _lifetime.Token);
            Complete(result);
        }
        catch (Exception exception)
        {
            LoginHint.Text = "Connexion impossible : " + exception.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private async Task RefreshAccountsAsync()
    {
        // Cleared first because this also runs again after a saved account is removed, so the
        // rebuild does not duplicate rows.
        SavedAccountsList.Children.Clear();
        var accounts = await _sessionStore.LoadAllAsync(_lifetime.Token);
        SavedAccountsSection.IsVisible = accounts.Count > 0;
        foreach (var account in accounts)
        {
            // The fallback is the first character in upper case, so "marc" shows "M", while a
            // blank name shows "?".
            var initial = new TextBlock { Text = string.IsNullOrWhiteSpace(account.Username) ? "?" : account.Username[..1].ToUpperInvariant(), Foreground = Brush.Parse("#BDE6ED"), FontSize = 18, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var face = new Image { IsVisible = false, Stretch = Stretch.UniformToFill };
            var avatar = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(8), Background = Brush.Parse("#18323B"), Child = new Grid { Children = { initial, face } } };
            var identity = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { new TextBlock { Text = account.Username ?? "Joueur", Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.SemiBold }, new TextBlock { Text = "Compte ObroRen", Foreground = Brush.Parse("#7F828C"), FontSize = 10 } } };
            Grid.SetColumn(identity, 1);
            var button = new Button { HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Avalonia.Thickness(12, 10), Content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12, Children = { avatar, identity, new TextBlock { Text = "CONTINUER  ›", Foreground = Brush.Parse("#68D625"), FontSize = 10, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 2 } } } };
            // The lambda captures this iteration's account and button, so each row verifies its
            // own session.
            button.Click += async (_, _) => await UseSavedAccountAsync(account, button);
            SavedAccountsList.Children.Add(button);
            // Not awaited, so every row appears at once while the faces load concurrently.
            _ = LoadAccountFaceAsync(account, face, initial);
        }
    }

    private async Task LoadAccountFaceAsync(AzuriomLoginResult account, Image image, TextBlock fallback)
    {
        var baseUri = new Uri(_config.Services.AzuriomUrl.TrimEnd('/') + "/");
        var addresses = new List<Uri>();
        // The stored avatar path is tried before the skin API face for the username; the first one
        // that downloads and decodes wins.
        if (!string.IsNullOrWhiteSpace(account.Avatar) && Uri.TryCreate(baseUri, account.Avatar, out var avatarUri)) addresses.Add(avatarUri);
        if (!string.IsNullOrWhiteSpace(account.Username)) addresses.Add(new Uri(baseUri, "api/skin-api/avatars/face/" + Uri.EscapeDataString(account.Username) + ".png"));
        foreach (var address in addresses)
        {
            try
            {
                // Any failure, including an undecodable image or cancellation, moves on to the
                // next address; if every address fails, the letter stays visible.
                using var stream = new MemoryStream(await AvatarHttp.GetByteArrayAsync(address, _lifetime.Token));
                image.Source = new Bitmap(stream);
                image.IsVisible = true;
                fallback.IsVisible = false;
                return;
            }
            catch { }
        }
    }

    private async Task UseSavedAccountAsync(AzuriomLoginResult saved, Button button)
    {
        try
        {
            button.IsEnabled = false;
            LoginHint.Text = "Vérification de " + saved.Username + "…";
            // A missing token goes to the same branch as a rejected session, which drops the
            // account from the store.
            if (string.IsNullOrWhiteSpace(saved.AccessToken)) throw new InvalidOperationException("Session expirée.");
            // The verified result carries the stored token forward, so the re-saved session can be
            // reused next time.
            var session = await _azuriom.VerifyAsync(saved.AccessToken, _lifetime.Token) with { AccessToken = saved.AccessToken };
            await _sessionStore.SaveAsync(session, _lifetime.Token);
            Complete(session);
        }
        catch (InvalidOperationException exception)
        {
            // Uses CancellationToken.None so the removal is not cancelled by the window's lifetime
            // token.
            await _sessionStore.RemoveAsync(saved, CancellationToken.None);
            LoginHint.Text = "Ce compte doit être reconnecté : " + exception.Message;
            await RefreshAccountsAsync();
        }
        catch (Exception exception) { LoginHint.Text = "Vérification impossible : " + exception.Message; }
        finally { button.IsEnabled = true; }
    }

    private void Complete(AzuriomLoginResult session)
    {
        if (_completed) return;
        _completed = true;
        // The callback runs before Close, so the caller receives the session while the window
        // still exists.
        _authenticated(session);
        Close();
    }
}
