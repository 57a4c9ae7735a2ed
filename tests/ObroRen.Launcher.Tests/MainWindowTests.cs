using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using ValviRo.Launcher;
using ValviRo.Launcher.Services;

namespace ObroRen.Launcher.Tests;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task The_account_is_shown_switched_from_both_lists_added_and_logged_out()
    {
        var config = Stand.Config();
        var sessions = new SessionStore();
        await sessions.SaveAsync(await Stand.SignIn(config, "Alex", "diamant", "246810"), CancellationToken.None);
        var steve = await Stand.SignIn(config, "Steve", "minecraft");
        await sessions.SaveAsync(steve, CancellationToken.None);
        var offline = Stand.MainWindow(config with { Services = config.Services with { AzuriomUrl = "http://127.0.0.1:1/" } }, steve);
        offline.Show();
        await Stand.Until(() => offline.Named<StackPanel>("AccountSwitcherList").Children.OfType<Button>().Any(item => item.IsEnabled));
        offline.Named<StackPanel>("AccountSwitcherList").Children.OfType<Button>().Single(item => item.IsEnabled).Press();
        await Stand.Until(() => offline.Named<TextBlock>("StatusText").Text!.StartsWith("Vérification impossible : "));
        Assert.Equal(2, (await sessions.LoadAllAsync(CancellationToken.None)).Count);
        var window = Stand.MainWindow(config, steve);
        window.Show();
        var name = window.Named<TextBlock>("AccountNameText");
        var switcher = window.Named<StackPanel>("AccountSwitcherList");
        var accounts = window.Named<StackPanel>("SettingsAccountsList");
        await Stand.Until(() => accounts.Children.Count == 2 && window.Named<Image>("AccountAvatar").IsVisible);
        Assert.Equal(("Steve", "Membre", true), (name.Text, window.Named<TextBlock>("AccountRoleText").Text, window.Named<StackPanel>("ConnectedPanel").IsVisible));

        switcher.Children.OfType<Button>().Single(item => item.IsEnabled).Press();
        await Stand.Until(() => name.Text == "Alex" && accounts.Children.OfType<Button>().Any(item => item.IsEnabled && item.Text().Contains("Steve")));
        Assert.Equal("Administrateur", window.Named<TextBlock>("AccountMenuRole").Text);
        accounts.Children.OfType<Button>().Single(item => item.IsEnabled).Press();
        await Stand.Until(() => name.Text == "Steve");

        var menu = (Control)((Flyout)window.Named<Button>("AccountButton").Flyout!).Content!;
        menu.Button("＋ Ajouter un compte").Press();
        var login = Assert.IsType<LoginWindow>(Stand.Desktop.MainWindow);
        Assert.False(window.IsVisible);
        login.Named<TextBox>("IdentityBox").Text = "Alex";
        login.Named<TextBox>("PasswordBox").Text = "diamant";
        login.Named<TextBox>("TwoFactorBox").Text = "246810";
        login.Named<Button>("LoginButton").Press();
        await Stand.Until(() => window.IsVisible && name.Text == "Alex" && Stand.Desktop.MainWindow == window);

        var token = (await sessions.LoadAllAsync(CancellationToken.None)).Single(account => account.Username == "Alex").AccessToken!;
        menu.Button("Se déconnecter").Press();
        await Stand.Until(() => Stand.Desktop.MainWindow is LoginWindow { IsVisible: true } && !window.IsVisible);
        Assert.Equal(["Steve"], (await sessions.LoadAllAsync(CancellationToken.None)).Select(account => account.Username));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new AzuriomAuthService(config).VerifyAsync(token, CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task The_header_shows_the_players_online_or_that_the_server_is_offline()
    {
        var config = Stand.Config();
        var steve = await Stand.SignIn(config, "Steve", "minecraft");
        var window = Stand.MainWindow(config, steve);
        var offline = Stand.MainWindow(config, steve, new MinecraftServerStatusService(config with { Services = config.Services with { MinecraftServer = "127.0.0.1:1" } }));
        window.Show();
        offline.Show();

        await Stand.Until(() => window.Named<TextBlock>("ServerText").Text == "12 / 100" && offline.Named<TextBlock>("ServerText").Text == "Hors ligne");
    }

    [Fact]
    public void The_status_answer_gives_the_players_or_nothing()
    {
        Assert.Equal(new ServerStatus(3, 50), MinecraftServerStatusService.ParseStatus("""{"version":{"name":"1.20.1"},"players":{"max":50,"online":3,"sample":[]}}"""));
        Assert.Null(MinecraftServerStatusService.ParseStatus("""{"version":{"name":"1.20.1"},"description":"ObroRen"}"""));
    }

    [AvaloniaFact]
    public async Task The_news_tab_lists_refreshes_and_opens_the_posts_or_shows_the_error()
    {
        var config = Stand.Config();
        var steve = await Stand.SignIn(config, "Steve", "minecraft");
        var window = Stand.MainWindow(config, steve);
        window.Show();
        var news = window.Named<StackPanel>("NewsList");

        window.Named<Button>("NewsTabButton").Press();
        await Stand.Until(() => news.Children.OfType<Button>().Count() == 2);
        Assert.True(window.Named<Border>("NewsContent").IsVisible);
        var published = DateTimeOffset.Parse("2026-11-28T18:00:00+00:00").LocalDateTime.ToString("dd MMMM yyyy");
        Assert.StartsWith($"Ouverture de la saison I | {published} | Le continent est ouvert", news.Children[0].Text());

        news.Children.OfType<Button>().First().Press();
        await Stand.Until(() => Stand.Opened().Contains("http://127.0.0.1:8765/news/ouverture-saison-1"));

        var postsFile = Path.Combine(Stand.Data, "posts.json");
        var original = File.ReadAllText(postsFile);
        var posts = JsonNode.Parse(original)!.AsArray();
        posts.Insert(0, new JsonObject { ["title"] = "Maintenance", ["description"] = "", ["url"] = "http://127.0.0.1:8765/news/maintenance", ["published_at"] = "2026-12-09T08:00:00+00:00" });
        File.WriteAllText(postsFile, posts.ToJsonString());
        try
        {
            window.Named<Border>("NewsContent").Button("Actualiser").Press();
            await Stand.Until(() => news.Children.OfType<Button>().Count() == 3);
        }
        finally
        {
            File.WriteAllText(postsFile, original);
        }

        var siteDown = Stand.MainWindow(config, steve, news: new NewsService(config with { Services = config.Services with { AzuriomUrl = "http://127.0.0.1:1/" } }));
        siteDown.Show();
        siteDown.Named<Button>("NewsTabButton").Press();
        await Stand.Until(() => siteDown.Named<StackPanel>("NewsList").Text().StartsWith("Actualités indisponibles : "));
    }

    [AvaloniaFact]
    public async Task The_settings_move_between_sections_keep_the_memory_and_open_the_install_folder()
    {
        var config = Stand.Config();
        var window = Stand.MainWindow(config, await Stand.SignIn(config, "Steve", "minecraft"));
        window.Show();
        var slider = window.Named<Slider>("SettingsRamSlider");

        window.Button("Paramètres").Press();
        Assert.True(window.Named<Grid>("SettingsOverlay").IsVisible);
        Assert.Equal((6144d, "6 Go", config.Game.InstallDirectory), (slider.Value, window.Named<TextBlock>("SettingsRamValue").Text, window.Named<TextBox>("SettingsInstallPath").Text));

        window.Named<Button>("SettingsResourcesNav").Press();
        Assert.Equal((true, false), (window.Named<StackPanel>("SettingsResourcesPanel").IsVisible, window.Named<StackPanel>("SettingsGeneralPanel").IsVisible));
        Assert.Equal((true, false), (window.Named<Button>("SettingsResourcesNav").Classes.Contains("active"), window.Named<Button>("SettingsGeneralNav").Classes.Contains("active")));
        window.Named<Button>("SettingsGeneralNav").Press();

        slider.Value = 8192;
        Assert.Equal("8 Go", window.Named<TextBlock>("SettingsRamValue").Text);
        window.Button("Enregistrer les paramètres").Press();
        Assert.False(window.Named<Grid>("SettingsOverlay").IsVisible);
        slider.Value = 2048;
        window.Button("Paramètres").Press();
        Assert.Equal(8192, slider.Value);

        window.Button("Ouvrir le dossier").Press();
        await Stand.Until(() => Stand.Opened().Contains(config.Game.InstallDirectory));
    }

    [AvaloniaFact]
    public async Task Packs_dropped_as_zip_or_folder_are_imported_and_listed_and_other_files_are_refused()
    {
        var config = Stand.Config();
        var window = Stand.MainWindow(config, await Stand.SignIn(config, "Steve", "minecraft"));
        window.Show();
        var dropped = Directory.CreateDirectory(Path.Combine(config.Game.InstallDirectory, "..", Path.GetRandomFileName())).FullName;
        File.WriteAllText(Path.Combine(dropped, "Faithful.zip"), "zip");
        Directory.CreateDirectory(Path.Combine(dropped, "Complementary", "shaders"));
        File.WriteAllText(Path.Combine(dropped, "notes.txt"), "text");
        window.Button("Paramètres").Press();

        await Drop(window, "SettingsResourcesPanel", Path.Combine(dropped, "Faithful.zip"));
        await Drop(window, "SettingsShadersPanel", Path.Combine(dropped, "Complementary"));
        await Stand.Until(() => window.Named<TextBlock>("SettingsShadersStatus").Text == "1 élément(s) trouvé(s)");
        Assert.Equal("Faithful.zip", window.Named<StackPanel>("SettingsResourcesList").Text());
        Assert.Equal("Complementary", window.Named<StackPanel>("SettingsShadersList").Text());
        Assert.True(Directory.Exists(Path.Combine(config.Game.InstallDirectory, "shaderpacks", "Complementary", "shaders")));

        await Drop(window, "SettingsResourcesPanel", Path.Combine(dropped, "notes.txt"));
        Assert.Equal("Déposez un fichier .zip ou un dossier de pack valide.", window.Named<TextBlock>("SettingsResourcesStatus").Text);
    }

    [AvaloniaFact]
    public async Task Screenshots_are_previewed_and_open_with_their_folder()
    {
        var config = Stand.Config();
        var screenshots = Directory.CreateDirectory(Path.Combine(config.Game.InstallDirectory, "screenshots")).FullName;
        var shot = Path.Combine(screenshots, "2026-12-01_20.00.00.png");
        File.Copy(Path.Combine(Stand.Data, "faces", "Steve.png"), shot);
        var window = Stand.MainWindow(config, await Stand.SignIn(config, "Steve", "minecraft"));
        window.Show();

        window.Button("Paramètres").Press();
        var previews = window.Named<WrapPanel>("SettingsScreenshotsList");
        Assert.Equal("1 capture(s) récente(s)", window.Named<TextBlock>("SettingsScreenshotsStatus").Text);
        ((Button)Assert.Single(previews.Children)).Press();
        window.Named<StackPanel>("SettingsScreenshotsPanel").Button("Ouvrir le dossier").Press();
        await Stand.Until(() => Stand.Opened().Order().SequenceEqual(new[] { screenshots, shot }.Order()));
    }

    [AvaloniaFact]
    public async Task Profile_skin_and_shop_open_the_site_pages()
    {
        var config = Stand.Config();
        var window = Stand.MainWindow(config, await Stand.SignIn(config, "Steve", "minecraft"));
        window.Show();
        var menu = (Control)((Flyout)window.Named<Button>("AccountButton").Flyout!).Content!;

        menu.Button("Gérer mon profil et mon skin").Press();
        menu.Button("Accéder à la boutique").Press();
        window.Named<StackPanel>("SettingsSkinPanel").Button("Gérer mon profil et mon skin").Press();

        await Stand.Until(() => Stand.Opened().Order().SequenceEqual(
            ["http://127.0.0.1:8765/profile", "http://127.0.0.1:8765/profile", "http://127.0.0.1:8765/shop"]));
    }

    private static async Task Drop(Window window, string panel, string path)
    {
        var area = window.Named<StackPanel>(panel).Children.OfType<Border>().Single(DragDrop.GetAllowDrop);
        IStorageItem item = File.Exists(path)
            ? (await window.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))!
            : (await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(path)))!;
        var data = new DataTransferItem();
        data.SetFile(item);
        var transfer = new DataTransfer();
        transfer.Add(data);
        area.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, transfer, area, new Point(), KeyModifiers.None));
    }
}
