/*
 * Main launcher window shown once a user is signed in: it displays the current account, launches
 * the game, and hosts a settings overlay for memory, resource and shader packs, screenshots and
 * saved accounts, plus a news tab. The `_session` field is the shared state; `DisplaySessionAsync`
 * sets it, `Play` refuses to run without it, and `Logout` clears it before handing control to a
 * `LoginWindow`, whose callback brings this window back with a new session. Saved accounts come
 * from `_sessionStore` and feed both account lists. Memory settings live in a JSON file that is
 * reread at every launch. All long-running work takes `_lifetimeCancellation.Token`, which is
 * cancelled when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CmlLib.Core;
using CmlLib.Core.ProcessBuilder;
using Avalonia.LogicalTree;
using ValviRo.Launcher.Configuration;
using ValviRo.Launcher.Services;

namespace ValviRo.Launcher;

public sealed partial class MainWindow : Window
{
    private readonly LauncherConfig _config;
    private readonly AzuriomAuthService _azuriom;
    private readonly ModpackSyncService _modpackSync;
    private readonly MinecraftServerStatusService _serverStatus;
    private readonly MinecraftGameService _game;
    private readonly NewsService _news;
    private readonly SessionStore _sessionStore;
    private readonly LauncherUpdateService _updates;
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Drives the periodic server-status refresh; it is stopped while the login window is shown and
    /// restarted when a session comes back.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Per-user settings file under the roaming application-data folder; it is read on every launch
    /// and whenever the settings overlay opens.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObroRen", "launcher-settings.json");
    /// <summary>
    /// Bitmaps currently shown as screenshot thumbnails; this window owns them and disposes them on
    /// each refresh and on close.
    /// </summary>
    private readonly List<Bitmap> _screenshotPreviews = [];
    /// <summary>
    /// Null means nobody is signed in; `Play` returns immediately in that state.
    /// </summary>
    private AzuriomLoginResult? _session;

    public MainWindow(
        LauncherConfig config,
        AzuriomAuthService azuriom,
        ModpackSyncService modpackSync,
        MinecraftServerStatusService serverStatus,
        MinecraftGameService game,
        NewsService news,
        SessionStore sessions,
        LauncherUpdateService updates,
        AzuriomLoginResult session)
    {
        _config = config;
        _azuriom = azuriom;
        _modpackSync = modpackSync;
        _serverStatus = serverStatus;
        _game = game;
        _news = news;
        _sessionStore = sessions;
        _updates = updates;
        InitializeComponent();
        SettingsInstallPath.Text = _modpackSync.InstallDirectory;
        SettingsRamSlider.PropertyChanged += SettingsRamSliderChanged;
        // Ticks every 30 seconds; the handler is async void, so each refresh runs on the UI thread
        // without blocking the timer.
        _statusTimer.Tick += async (_, _) => await RefreshServerStatusAsync();
        Opened += async (_, _) =>
        {
            if (_session is not null)
                return; // shown again after a login, which has already displayed its account
            // The account is displayed before the timer starts, so the first status refresh and
            // the update check run with the session already in place.
            await DisplaySessionAsync(session, "Votre installation est prête.");
            _statusTimer.Start();
            await RefreshServerStatusAsync();
            await CheckForLauncherUpdateAsync();
        };
        Closed += (_, _) =>
        {
            _statusTimer.Stop();
            // Cancelling here aborts any pending verification, download, news request or wait on a
            // running game process; `Play` recognises this cancellation and stays silent.
            _lifetimeCancellation.Cancel();
            DisposeScreenshotPreviews();
        };
    }

    private async Task DisplaySessionAsync(AzuriomLoginResult session, string message)
    {
        _session = session;
        // A blank username becomes "Joueur", so `name` is never empty and the `[..1]` slice below
        // cannot fail.
        var name = string.IsNullOrWhiteSpace(session.Username) ? "Joueur" : session.Username;
        AccountNameText.Text = AccountMenuName.Text = PlayerNameText.Text = name;
        AccountRoleText.Text = AccountMenuRole.Text = session.Role ?? "Membre";
        AccountAvatarFallback.Text = name[..1].ToUpperInvariant();
        SettingsAccountName.Text = "Connecté en tant que " + name;
        SettingsAccountName.IsVisible = true;
        StatusText.Text = message;
        ConnectedPanel.IsVisible = true;
        AccountButton.IsVisible = true;
        // Rebuilds both account lists so that the newly active account is marked and disabled.
        RefreshAccountSwitcher();
        await LoadAvatarAsync(session);
    }

    private static bool SameAccount(AzuriomLoginResult? first, AzuriomLoginResult? second) => SessionStore.SameAccount(first, second);

    private async Task SwitchAccountAsync(AzuriomLoginResult account)
    {
        try
        {
            StatusText.Text = "Vérification de " + account.Username + "…";
            // The stored access token is re-verified. The `with` copy puts that same token back on
            // the verified result, so the session saved next still carries it.
            var session = await _azuriom.VerifyAsync(account.AccessToken ?? "", _lifetimeCancellation.Token) with { AccessToken = account.AccessToken };
            await _sessionStore.SaveAsync(session, _lifetimeCancellation.Token);
            await DisplaySessionAsync(session, "Compte changé — prêt à jouer");
        }
        catch (InvalidOperationException exception)
        {
            // An `InvalidOperationException` is treated as a rejected account, which is dropped
            // from the store. `CancellationToken.None` lets the removal finish even while the
            // window is closing. Any other exception, such as a network failure, keeps the account
            // saved.
            await _sessionStore.RemoveAsync(account, CancellationToken.None);
            StatusText.Text = "Ce compte doit être reconnecté : " + exception.Message;
            RefreshAccountSwitcher();
        }
        catch (Exception exception) { StatusText.Text = "Vérification impossible : " + exception.Message; }
    }

    private void AddAccount(object? sender, RoutedEventArgs e)
    {
        AccountButton.Flyout?.Hide();
        ShowAuthenticationPage();
    }

    private void OpenSettings(object? sender, RoutedEventArgs e)
    {
        // A saved value outside the slider's range is shown at the nearest bound; for example, a
        // value above `Maximum` displays as `Maximum`. The file itself is only rewritten when the
        // user saves.
        SettingsRamSlider.Value = Math.Clamp(LoadUserSettings().RamMb, SettingsRamSlider.Minimum, SettingsRamSlider.Maximum);
        UpdateSettingsRamLabel();
        RefreshGameContent();
        SettingsOverlay.IsVisible = true;
    }

    // Each navigation button's Tag names its section: Settings{Tag}Nav shows Settings{Tag}Panel.
    private void ShowSettingsSection(object? sender, RoutedEventArgs e)
    {
        // Only navigation buttons carry a string Tag; any other sender is ignored.
        if (sender is not Button { Tag: string section })
            return;
        // Every tagged button in the overlay is both highlighted or unhighlighted and paired with
        // its panel. For example, Tag "Resources" toggles `SettingsResourcesPanel`. Each tag needs
        // a matching panel, because the `!` below assumes `FindControl` finds one.
        foreach (var nav in SettingsOverlay.GetLogicalDescendants().OfType<Button>().Where(button => button.Tag is string))
        {
            var tag = (string)nav.Tag!;
            nav.Classes.Set("active", tag == section);
            this.FindControl<Control>($"Settings{tag}Panel")!.IsVisible = tag == section;
        }
    }

    private async void Play(object? sender, RoutedEventArgs e)
    {
        if (_session is null)
            return;

        // The button stays disabled until the `finally` block, so a second click cannot start
        // another launch while one is preparing or running.
        PlayButton.IsEnabled = false;
        LoadingBar.IsVisible = true;
        InstallProgress.Value = 0;
        StatusText.Text = "Préparation de votre installation…";
        try
        {
            DiscordRpcManager.SetLaunchingMinecraft(_game.Version);
            // `Progress<T>` captures the UI synchronization context when it is constructed, so
            // these status updates run on the UI thread even when the game service reports from
            // elsewhere.
            var progress = new Progress<SyncProgress>(report =>
            {
                LoadingStatusText.Text = report.Status;
                InstallProgress.Value = report.Percentage;
            });
            // The settings file is read again here, so a RAM value saved just before clicking Play
            // takes effect. `using` releases the process handle after the wait below.
            using var process = await _game.LaunchAsync(_session, LoadUserSettings().RamMb, progress, _lifetimeCancellation.Token);
            LoadingBar.IsVisible = false;
            StatusText.Text = "Minecraft est lancé — bon jeu !";
            DiscordRpcManager.SetPlayingMinecraft(_game.Version);
            // The launcher stays in "playing" state until the game process exits, and only then
            // returns to the ready message.
            await process.WaitForExitAsync(_lifetimeCancellation.Token);
            StatusText.Text = "Votre installation est prête.";
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            /* Fermeture normale du launcher. */
        }
        catch (Exception exception)
        {
            StatusText.Text = FriendlyError("Lancement impossible", exception);
        }
        finally
        {
            // Runs on success, error and close alike, so the presence status and buttons always
            // return to launcher state.
            DiscordRpcManager.SetLauncher();
            LoadingBar.IsVisible = false;
            PlayButton.IsEnabled = true;
        }
    }

    private async void RefreshAccountSwitcher()
    {
        // Both lists are emptied before the await, so stale entries never sit next to fresh ones.
        // Because this method is async void, callers continue before the lists are filled.
        AccountSwitcherList.Children.Clear();
        SettingsAccountsList.Children.Clear();
        var accounts = await _sessionStore.LoadAllAsync(_lifetimeCancellation.Token);
        // For each account, separate controls are built for each of the two lists, because an
        // Avalonia control can only have one parent.
        foreach (var account in accounts)
        foreach (var list in new Panel[] { AccountSwitcherList, SettingsAccountsList })
        {
            // Compares the account with the current session; the active one gets an "ACTIF" label
            // and a disabled button, so it cannot be switched to itself.
            var active = SameAccount(account, _session);
            var fallbackFace = new TextBlock {
                Text = string.IsNullOrWhiteSpace(account.Username) ? "?" : account.Username[..1].ToUpperInvariant(),
                Foreground = Brush.Parse("#A9D5DE"), FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // Stays hidden until an avatar loads; until then the initial letter in `fallbackFace`
            // is shown.
            var image = new Image { IsVisible = false, Stretch = Avalonia.Media.Stretch.UniformToFill };
            var face = new Border {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(5),
                Background = Brush.Parse("#123542"), Child = new Grid { Children = { fallbackFace, image } }
            };
            var name = new TextBlock {
                Text = account.Username ?? "Joueur", Foreground = Brush.Parse("#F2FCFF"),
                FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center
            };
            var state = new TextBlock {
                Text = active ? "ACTIF" : "›", Foreground = Brush.Parse(active ? "#68D625" : "#7099A3"),
                FontSize = active ? 8 : 14, FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            var left = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 9 };
            left.Children.Add(face);
            Grid.SetColumn(name, 1);
            left.Children.Add(name);
            Grid.SetColumn(state, 2);
            left.Children.Add(state);
            var item = new Button {
                Content = left, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 6), IsEnabled = !active
            };
            // The flyout is hidden only after the switch finishes, so its status message is
            // already set when the menu closes.
            if (!active) item.Click += async (_, _) => {
                await SwitchAccountAsync(account);
                AccountButton.Flyout?.Hide();
            };
            list.Children.Add(item);
            // The face is loaded without being awaited, so the list appears at once and each
            // picture fills in on its own.
            _ = LoadAccountFaceAsync(account, image, fallbackFace);
        }
    }
    private async Task LoadAccountFaceAsync(AzuriomLoginResult account, Image image, TextBlock fallback)
    {
        var server = new Uri(_config.Services.AzuriomUrl.TrimEnd('/') + "/");
        var sources = new List<Uri>();
        // The account's avatar may be absolute or relative; `Uri.TryCreate` with a base accepts
        // both. An avatar that cannot be parsed is skipped, leaving only the username-based URL.
        if (!string.IsNullOrWhiteSpace(account.Avatar) &&
            Uri.TryCreate(server, account.Avatar, out var avatar)) sources.Add(avatar);
        if (!string.IsNullOrWhiteSpace(account.Username))
            sources.Add(new Uri(server, "api/skin-api/avatars/face/" +
                Uri.EscapeDataString(account.Username) + ".png"));
        // Sources are tried in order and the first that downloads and decodes wins. Every failure
        // is swallowed, so when all sources fail the initial letter simply remains.
        foreach (var source in sources)
        {
            try {
                await using var stream = new MemoryStream(await AvatarHttp.GetByteArrayAsync(
                    source, _lifetimeCancellation.Token));
                image.Source = new Bitmap(stream); image.IsVisible = true; fallback.IsVisible = false;
                return;
            } catch {}
        }
    }

    private void ShowAuthenticationPage()
    {
        SettingsOverlay.IsVisible = false;
        // The timer stays stopped while this window is hidden; the login callback starts it again.
        _statusTimer.Stop();
        Hide();
        // The callback runs after a successful login. It shows the new account, makes this window
        // the application's main window again, and restarts the timer before showing itself.
        var login = new LoginWindow(_config, _azuriom, _sessionStore, async (session) => {
            await DisplaySessionAsync(session, "Compte validé — prêt à jouer");
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = this;
            _statusTimer.Start(); Show();
        }, null);
        // While this window is hidden, the login window becomes the desktop lifetime's main
        // window, so the lifetime tracks the window the user can actually see.
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.MainWindow = login;
        login.Show();
    }
    private void SettingsRamSliderChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // `PropertyChanged` fires for every slider property, so the label is only refreshed when
        // `Value` changes.
        if (e.Property.Name == nameof(Avalonia.Controls.Primitives.RangeBase.Value)) UpdateSettingsRamLabel();
    }

    /// <summary>
    /// Converts megabytes to whole gigabytes for display; for example, 5000 / 1024 ≈ 4.88 is shown
    /// as "5 Go".
    /// </summary>
    private void UpdateSettingsRamLabel() => SettingsRamValue.Text = $"{SettingsRamSlider.Value / 1024:0} Go";

    private UserSettings LoadUserSettings()
    {
        try {
            // A missing file, unreadable JSON or a JSON `null` all fall back to the configured
            // default RAM, so callers always receive settings.
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_settingsPath)) ?? new UserSettings(_config.Game.DefaultRamMb);
        } catch {}
        return new UserSettings(_config.Game.DefaultRamMb);
    }

    private void SaveInlineSettings(object? sender, RoutedEventArgs e)
    {
        // Creates the settings folder on first save, before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // The `(int)` cast drops any fractional slider value; 4096.7 is stored as 4096.
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(
            new UserSettings((int)SettingsRamSlider.Value),
            new JsonSerializerOptions { WriteIndented = true }));
        SettingsOverlay.IsVisible = false;
        StatusText.Text = "Paramètres enregistrés — prêts pour le prochain lancement.";
    }
    private void CloseSettings(object? sender, RoutedEventArgs e) => SettingsOverlay.IsVisible = false;

    private void OpenSettingsInstallDirectory(object? sender, RoutedEventArgs e)
        => OpenDirectory(_modpackSync.InstallDirectory);

    private void OpenScreenshotsDirectory(object? sender, RoutedEventArgs e)
        => OpenDirectory(Path.Combine(_modpackSync.InstallDirectory, "screenshots"));

    private void RefreshGameContent()
    {
        RefreshPackList("resourcepacks", SettingsResourcesStatus, SettingsResourcesList, "Aucun pack de ressources installé.");
        RefreshPackList("shaderpacks", SettingsShadersStatus, SettingsShadersList, "Aucun pack de shaders installé.");
        RefreshScreenshotPreviews();
    }

    private void PackDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when at least one dragged item is a folder or a .zip file; with no
        // files at all, `TryGetFiles` yields null and the drop is refused.
        e.DragEffects = e.DataTransfer.TryGetFiles()?.Any(IsSupportedPack) == true
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
    private async void ResourcePackDrop(object? sender, DragEventArgs e)
        => await ImportPacksAsync(e, "resourcepacks", SettingsResourcesStatus, SettingsResourcesList, "Aucun pack de ressources installé.");

    private async void ShaderPackDrop(object? sender, DragEventArgs e)
        => await ImportPacksAsync(e, "shaderpacks", SettingsShadersStatus, SettingsShadersList, "Aucun pack de shaders installé.");

    private async Task ImportPacksAsync(DragEventArgs e, string folderName, TextBlock status, StackPanel list, string emptyMessage)
    {
        // The items are filtered again on drop, since the drag-over check only required one valid
        // item. Entries without a local path are removed before the cast to `string`.
        var paths = e.DataTransfer.TryGetFiles()?
            .Where(IsSupportedPack)
            .Select(item => item.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToArray() ?? Array.Empty<string>();
        e.Handled = true;
        // A drop containing no usable pack only updates the status and copies nothing.
        if (paths.Length == 0) {
            status.Text = "Déposez un fichier .zip ou un dossier de pack valide.";
            return;
        }
        status.Text = "Importation en cours…";
        try {
            var destination = Path.Combine(_modpackSync.InstallDirectory, folderName);
            // File copying runs on a thread-pool thread so large packs do not freeze the UI. The
            // await resumes on the UI thread, where the list is rebuilt.
            await Task.Run(() => {
                Directory.CreateDirectory(destination);
                foreach (var source in paths) CopyPack(source, destination);
            });
            RefreshPackList(folderName, status, list, emptyMessage);
        } catch (Exception ex) {
            status.Text = "Importation impossible : " + ex.Message;
        }
    }

    private static bool IsSupportedPack(IStorageItem item)
    {
        var path = item.TryGetLocalPath();
        // Accepts any existing folder, or an existing file whose extension is .zip in any letter
        // case, such as "Pack.ZIP".
        return path is not null && (Directory.Exists(path) ||
            (File.Exists(path) && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)));
    }

    private static void CopyPack(string source, string destinationDirectory)
    {
        // Trailing separators are trimmed first, so a folder path such as ".../MyPack/" yields the
        // name "MyPack" instead of an empty name. A path with no final segment is rejected.
        var name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Nom de pack invalide.");
        // Imports never overwrite: an existing name gets a numbered variant.
        var destination = GetAvailableDestination(Path.Combine(destinationDirectory, name));
        if (File.Exists(source)) File.Copy(source, destination);
        else CopyDirectory(source, destination);
    }

    private static string GetAvailableDestination(string requestedPath)
    {
        // Tries "Name (2)", then "Name (3)", and so on, until neither a file nor a folder has that
        // name. For example, an existing "Faithful.zip" gives "Faithful (2).zip". A folder named
        // "Pack.v2" counts ".v2" as its extension and becomes "Pack (2).v2".
        if (!File.Exists(requestedPath) && !Directory.Exists(requestedPath)) return requestedPath;
        var parent = Path.GetDirectoryName(requestedPath)!;
        var extension = Path.GetExtension(requestedPath);
        var baseName = Path.GetFileNameWithoutExtension(requestedPath);
        for (var index = 2; ; index++) {
            var candidate = Path.Combine(parent, $"{baseName} ({index}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Copies files first, then recurses into each subfolder.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        var directory = new DirectoryInfo(source);
        if (!directory.Exists) throw new DirectoryNotFoundException(source);
        Directory.CreateDirectory(destination);
        foreach (var file in directory.EnumerateFiles()) file.CopyTo(Path.Combine(destination, file.Name));
        foreach (var child in directory.EnumerateDirectories()) {
            // Reparse points such as symbolic links and junctions are skipped, so the copy never
            // follows a link outside the source tree or loops through it.
            if (child.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            CopyDirectory(child.FullName, Path.Combine(destination, child.Name));
        }
    }

    private void RefreshPackList(string folderName, TextBlock status, StackPanel list, string emptyMessage)
    {
        list.Children.Clear();
        var directory = Path.Combine(_modpackSync.InstallDirectory, folderName);
        // The game creates this folder on first run, so until then the user is told to launch the
        // game once.
        if (!Directory.Exists(directory)) {
            status.Text = "Lancez une première fois le jeu pour accéder à cette partie.";
            return;
        }
        try {
            // Entries whose names start with a dot are hidden. The rest are sorted
            // case-insensitively using the current culture, and both files and folders are listed.
            var items = new DirectoryInfo(directory).EnumerateFileSystemInfos()
                .Where(item => !item.Name.StartsWith('.'))
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            status.Text = items.Length == 0 ? emptyMessage : $"{items.Length} élément(s) trouvé(s)";
            foreach (var item in items) list.Children.Add(new Border {
                Background = Brush.Parse("#101014"), BorderBrush = Brush.Parse("#34343A"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7), Padding = new Thickness(14, 11), Child = new TextBlock {
                    Text = item.Name, Foreground = Brush.Parse("#F3F3F5")
                }
            });
        } catch (Exception ex) {
            status.Text = "Impossible de lire ce dossier : " + ex.Message;
        }
    }

    private void RefreshScreenshotPreviews()
    {
        SettingsScreenshotsList.Children.Clear();
        // Previous thumbnails are disposed before new ones are decoded, so refreshing the overlay
        // does not keep old bitmaps in memory.
        DisposeScreenshotPreviews();
        var directory = Path.Combine(_modpackSync.InstallDirectory, "screenshots");
        if (!Directory.Exists(directory)) {
            SettingsScreenshotsStatus.Text = "Lancez une première fois le jeu pour accéder à cette partie.";
            return;
        }
        try {
            // Only .png, .jpg and .jpeg files are shown, in any letter case; only the 50 most
            // recently written are kept, newest first.
            var files = Directory.EnumerateFiles(directory)
                .Where(path => new[] { ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(50)
                .ToArray();
            SettingsScreenshotsStatus.Text = files.Length == 0
                ? "Aucune capture d'écran pour le moment."
                : $"{files.Length} capture(s) récente(s)";
            foreach (var file in files) {
                // Each file is decoded in full. If one fails to decode, the loop stops; the
                // thumbnails already added stay, and the status shows the error.
                var bitmap = new Bitmap(file);
                _screenshotPreviews.Add(bitmap);
                var button = new Button {
                    Width = 220, Height = 138, Margin = new Thickness(0, 0, 12, 12),
                    Padding = new Thickness(0), CornerRadius = new CornerRadius(7),
                    Content = new Image { Source = bitmap, Stretch = Avalonia.Media.Stretch.UniformToFill }
                };
                ToolTip.SetTip(button, Path.GetFileName(file) + " — cliquer pour ouvrir");
                // `foreach` gives each iteration its own `file`, so every button opens its own
                // screenshot.
                button.Click += (_, _) => OpenFile(file);
                SettingsScreenshotsList.Children.Add(button);
            }
        } catch (Exception ex) {
            SettingsScreenshotsStatus.Text = "Impossible de charger les captures : " + ex.Message;
        }
    }
    private void DisposeScreenshotPreviews()
    {
        foreach (var bitmap in _screenshotPreviews) bitmap.Dispose();
        _screenshotPreviews.Clear();
    }
    private static void OpenFile(string path)
    {
        // Shell execution opens the image in the system's default viewer. A file deleted since the
        // list was built is silently ignored.
        if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private static void OpenDirectory(string path)
    {
        // The folder is created first, so the file manager always has a path to open, even before
        // the game's first run.
        Directory.CreateDirectory(path);
        // Picks the platform's opener: Explorer on Windows, `open` on macOS and `xdg-open`
        // otherwise. It is started directly with the path as its argument.
        Process.Start(new ProcessStartInfo(
            OperatingSystem.IsWindows() ? "explorer.exe" :
            OperatingSystem.IsMacOS() ? "open" : "xdg-open", path) { UseShellExecute = false });
    }


    private void OpenProfile(object? sender, RoutedEventArgs e) => OpenWebsite("profile");

    private void OpenShop(object? sender, RoutedEventArgs e) => OpenWebsite("shop");


    private async void Logout(object? sender, RoutedEventArgs e)
    {
        // The token and session are captured before `_session` is cleared, so `Play` is disabled
        // immediately while removal and server logout are still pending.
        var accessToken = _session?.AccessToken;
        var loggedOutSession = _session;
        _session = null;
        // `CancellationToken.None` lets the removal and server logout run to completion regardless
        // of the window's lifetime token.
        if (loggedOutSession is not null) await _sessionStore.RemoveAsync(loggedOutSession, CancellationToken.None);
        if (!string.IsNullOrWhiteSpace(accessToken)) {
            // A failed server-side logout is ignored; the local sign-out and the return to the
            // login page go ahead anyway.
            try { await _azuriom.LogoutAsync(accessToken, CancellationToken.None); } catch {}
        }
        ShowAuthenticationPage();
    }

    private void OpenWebsite(string relativePath)
    {
        // With the forced trailing slash, a path such as "shop" resolves under the configured
        // site, including any sub-path.
        var target = new Uri(new Uri(_config.Services.AzuriomUrl.TrimEnd('/') + "/"), relativePath);
        // Only http and https targets are opened, so shell execution hands the URL to the browser
        // and never to another protocol handler.
        if (!Uri.TryCreate(target.AbsoluteUri, UriKind.Absolute, out var server) ||
            (server.Scheme != Uri.UriSchemeHttp && server.Scheme != Uri.UriSchemeHttps)) return;
        Process.Start(new ProcessStartInfo(server.AbsoluteUri) { UseShellExecute = true });
    }

    private void ShowHome(object? sender, RoutedEventArgs e)
    {
        HomeContent.IsVisible = true;
        NewsContent.IsVisible = false;
        HomeTabButton.Background = Brush.Parse("#A0061B24");
        NewsTabButton.Background = Brushes.Transparent;
    }

    private async void ShowNews(object? sender, RoutedEventArgs e)
    {
        HomeContent.IsVisible = false;
        NewsContent.IsVisible = true;
        HomeTabButton.Background = Brushes.Transparent;
        NewsTabButton.Background = Brush.Parse("#A0061B24");
        // News is fetched only on the first visit, while the list is still empty; the refresh
        // button reloads it on demand.
        if (NewsList.Children.Count == 0) await LoadNewsAsync();
    }

    private async void RefreshNews(object? sender, RoutedEventArgs e) => await LoadNewsAsync();

    private async Task LoadNewsAsync()
    {
        // A loading placeholder replaces old content and is removed once the request finishes,
        // whether it succeeds or fails.
        NewsList.Children.Clear();
        NewsList.Children.Add(new TextBlock { Text = "Chargement des actualités…", Foreground = Brush.Parse("#8FB4BD") });
        try {
            var posts = await _news.GetLatestAsync(_lifetimeCancellation.Token);
            NewsList.Children.Clear();
            if (posts.Count == 0)
            {
                NewsList.Children.Add(new TextBlock {
                    Text = "Aucune actualité publiée pour le moment.",
                    Foreground = Brush.Parse("#8FB4BD")
                });
                return;
            }
            foreach (var post in posts)
            {
                var button = new Button {
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = Brush.Parse("#A008202A"), Padding = new Thickness(16, 13), Tag = post.Url
                };
                button.Click += OpenNewsPost;
                var content = new StackPanel { Spacing = 5 };
                content.Children.Add(new TextBlock {
                    Text = post.Title, Foreground = Brush.Parse("#F2FCFF"),
                    FontSize = 15, FontWeight = FontWeight.SemiBold
                });
                content.Children.Add(new TextBlock {
                    Text = post.PublishedAt.LocalDateTime.ToString("dd MMMM yyyy"),
                    Foreground = Brush.Parse("#67DBF5"), FontSize = 10
                });
                if (!string.IsNullOrWhiteSpace(post.Description)) content.Children.Add(
                    new TextBlock {
                        Text = post.Description, Foreground = Brush.Parse("#8FB4BD"),
                        FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        MaxHeight = 38
                    });
                button.Content = content;
                NewsList.Children.Add(button);
            }
        } catch (Exception ex) {
            // On failure, any partly built list is cleared and replaced with the error message.
            NewsList.Children.Clear();
            NewsList.Children.Add(new TextBlock {
                Text = "Actualités indisponibles : " + ex.Message,
                Foreground = Brush.Parse("#E08C8C"), TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
        }
    }
}
