/*
 * Handles the window's network actions: opening news links in the system browser, fetching the
 * account avatar, checking for and installing launcher updates, and reading the game server's
 * player count. The avatar loaders first show the fallback and hide the image, and swap them back
 * only once a bitmap decodes, so any failure leaves the fallback on screen. The update path runs
 * in a fixed order: confirm dialog, download with progress, start the installer, close the window.
 * Failures on that path become French status text through FriendlyError.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ValviRo.Launcher.Configuration;
using ValviRo.Launcher.Services;
using CmlLib.Core;
using CmlLib.Core.Auth;
using Avalonia.Animation;
using System.Threading.Tasks;

namespace ValviRo.Launcher;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The news button's Tag carries the link. Only absolute http or https addresses are opened;
    /// any other Tag value is ignored.
    /// </summary>
    private void OpenNewsPost(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.Tag is string link &&
            Uri.TryCreate(link, UriKind.Absolute, out var address) &&
            (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp))
        {
            // UseShellExecute lets the operating system open the address in the default browser
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Tries at most one source. An absolute http(s) Avatar value wins; otherwise the face image is
    /// built from the username; with neither, the fallback stays.
    /// </summary>
    private async Task LoadAvatarLegacyAsync(AzuriomLoginResult user)
    {
        AccountAvatar.IsVisible = false;
        AccountAvatarFallback.IsVisible = true;
        Uri? avatarUrl = null;
        if (Uri.TryCreate(user.Avatar, UriKind.Absolute, out var absoluteAvatar) &&
            (absoluteAvatar.Scheme == Uri.UriSchemeHttps || absoluteAvatar.Scheme == Uri.UriSchemeHttp))
            avatarUrl = absoluteAvatar;
        else if (!string.IsNullOrWhiteSpace(user.Username))
            avatarUrl = new Uri(new Uri(_config.Services.AzuriomUrl.TrimEnd('/') + "/"), $"api/skin-api/avatars/face/{Uri.EscapeDataString(user.Username)}.png");
        if (avatarUrl is null) return;
        try
        {
            // The stream stays open until the Bitmap has read it, because it is disposed only at
            // the end of the try block.
            await using var stream = await AvatarHttp.GetStreamAsync(avatarUrl);
            AccountAvatar.Source = new Bitmap(stream);
            AccountAvatar.IsVisible = true;
            AccountAvatarFallback.IsVisible = false;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gathers up to two candidate URLs and stops at the first one that downloads and decodes.
    /// </summary>
    private async Task LoadAvatarAsync(AzuriomLoginResult user)
    {
        AccountAvatar.IsVisible = false;
        AccountAvatarFallback.IsVisible = true;

        // The trailing slash matters: with a base ending in "/shop", the relative "api/..." would
        // replace "shop", while "/shop/" keeps it and appends the path.
        var baseUrl = new Uri(_config.Services.AzuriomUrl.TrimEnd('/') + "/");
        var candidates = new List<Uri>();
        // An absolute Avatar value is used as is; a relative one is resolved against the site
        // base.
        if (!string.IsNullOrWhiteSpace(user.Avatar) &&
            Uri.TryCreate(baseUrl, user.Avatar, out var apiAvatar) &&
            (apiAvatar.Scheme == Uri.UriSchemeHttps || apiAvatar.Scheme == Uri.UriSchemeHttp))
        {
            candidates.Add(apiAvatar);
        }

        if (!string.IsNullOrWhiteSpace(user.Username))
            candidates.Add(new Uri(baseUrl, $"api/skin-api/avatars/face/{Uri.EscapeDataString(user.Username)}.png"));

        // Distinct skips a second request when the Avatar value resolves to the same face URL
        // built from the username.
        foreach (var candidate in candidates.Distinct())
        {
            try
            {
                // The bytes are read in full before decoding, and the download is cancelled when
                // the window's lifetime token fires.
                var bytes = await AvatarHttp.GetByteArrayAsync(candidate, _lifetimeCancellation.Token);
                using var stream = new MemoryStream(bytes);
                AccountAvatar.Source = new Bitmap(stream);
                AccountAvatar.IsVisible = true;
                AccountAvatarFallback.IsVisible = false;
                return;
            }
            catch
            {
                /* Essaye le format suivant, puis conserve les initiales si aucun rendu n'est utilisable. */
            }
        }
    }

    private async Task CheckForLauncherUpdateAsync()
    {
        try
        {
            // A null result means no newer version, so nothing is shown.
            var update = await _updates.CheckAsync(_lifetimeCancellation.Token);

            if (update is null)
                return;

            if (!await ConfirmUpdateAsync(update.Version))
                return;

            LoadingBar.IsVisible = true;
            LoadingStatusText.Text = $"Téléchargement de la mise à jour {update.Version}…";
            InstallProgress.Value = 0;

            // Progress captures the UI synchronization context when it is created here, so the
            // callbacks can set the bar directly.
            var progress = new Progress<double>(value =>
            {
                InstallProgress.Value = value;
            });

            var installerPath = await _updates.DownloadAsync(
                update,
                progress,
                _lifetimeCancellation.Token);

            LoadingStatusText.Text = "Installation de la mise à jour…";

            LauncherUpdateService.StartInstaller(installerPath);

            // The window closes after the installer starts, matching the dialog's promise that the
            // launcher will close.
            Close();
        }
        catch (OperationCanceledException)
        {
            /* Fermeture normale du launcher. */
        }
        catch (Exception exception)
        {
            LoadingBar.IsVisible = false;
            StatusText.Text = FriendlyError("Mise à jour impossible", exception);
        }
    }

    /// <summary>
    /// Resolves to true only through INSTALLER. PLUS TARD returns false, and closing the window
    /// without a result gives the default, false.
    /// </summary>
    private async Task<bool> ConfirmUpdateAsync(Version version)
    {
        var dialog = new Window
        {
            Title = "Mise à jour ObroRen",
            Width = 430,
            Height = 230,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = base.Icon,
            Background = Brush.Parse("#071B24")
        };

        var install = new Button
        {
            Content = "INSTALLER",
            Background = Brush.Parse("#10BFE5"),
            Foreground = Brush.Parse("#03171D"),
            FontWeight = FontWeight.Bold,
            Padding = new Avalonia.Thickness(20, 11)
        };

        var later = new Button
        {
            Content = "PLUS TARD",
            Padding = new Avalonia.Thickness(20, 11)
        };

        install.Click += (_, _) => dialog.Close(true);
        later.Click += (_, _) => dialog.Close(false);

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(28),
            Spacing = 18,
            Children =
            {
                new TextBlock
                {
                    Text = $"La version {version} du launcher est disponible.",
                    Foreground = Brush.Parse("#F2FCFF"),
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                },

                new TextBlock
                {
                    Text = "Le launcher va télécharger la mise à jour, se fermer puis redémarrer automatiquement.",
                    Foreground = Brush.Parse("#9FC2CA"),
                    TextWrapping = TextWrapping.Wrap
                },

                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { later, install }
                }
            }
        };

        return await dialog.ShowDialog<bool>(this);
    }

    private async Task RefreshServerStatusAsync()
    {
        try
        {
            // A four-second limit. Both a timeout and any other exception show "Hors ligne", while
            // a null status shows "Indisponible".
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var status = await _serverStatus.GetStatusAsync(timeout.Token);
            ServerText.Text = status is null ? "Indisponible" : $"{status.OnlinePlayers} / {status.MaxPlayers}";
        }
        catch
        {
            ServerText.Text = "Hors ligne";
        }
    }

    /// <summary>
    /// The order of the arms matters: a status-bearing HttpRequestException must be tested before
    /// the general one. For example, a 404 yields "prefix : le serveur de téléchargement a répondu
    /// HTTP 404 (NotFound)."
    /// </summary>
    private static string FriendlyError(string prefix, Exception exception) =>
        exception switch
        {
            HttpRequestException { StatusCode: not null } http =>
                $"{prefix} : le serveur de téléchargement a répondu HTTP {(int)http.StatusCode} ({http.StatusCode}).",
            HttpRequestException =>
                $"{prefix} : vérifiez votre connexion Internet.",
            TaskCanceledException =>
                $"{prefix} : le serveur met trop de temps à répondre.",
            UnauthorizedAccessException =>
                $"{prefix} : accès refusé au dossier du jeu.",
            IOException iox =>
                $"{prefix} : erreur de fichier — {iox.Message}",
            _ => $"{prefix} : {exception.Message}"
        };

    /// <summary>
    /// One shared client for avatar requests, with a five-second timeout so a slow image host
    /// cannot hold the avatar back for long.
    /// </summary>
    private static readonly HttpClient AvatarHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };
}
