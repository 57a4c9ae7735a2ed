using System.Net;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ValviRo.Launcher;
using ValviRo.Launcher.Services;

namespace ObroRen.Launcher.Tests;

public sealed class PlayTests
{
    [AvaloniaFact]
    public async Task Play_syncs_the_modpack_then_starts_forge_with_the_account_and_memory_while_discord_follows()
    {
        var config = Stand.Config();
        var install = config.Game.InstallDirectory;
        Directory.CreateDirectory(Path.Combine(install, "mods"));
        File.WriteAllText(Path.Combine(install, "mods", "stray.jar"), "old");
        var steve = await Stand.SignIn(config, "Steve", "minecraft");
        DiscordRpcManager.Initialize();
        await Stand.Until(() => Stand.ServerOutput().Contains("discord: presence ValviRo Launcher | Dans le launcher"));
        var window = Stand.MainWindow(config, steve);
        window.Show();
        window.Button("Paramètres").Press();
        window.Named<Slider>("SettingsRamSlider").Value = 4096;
        window.Button("Enregistrer les paramètres").Press();
        var before = Stand.ServerOutput().Length;

        var play = window.Named<Button>("PlayButton");
        play.Press();
        Assert.False(play.IsEnabled);
        var log = Path.Combine(install, "logs", "latest.log");
        await Stand.Until(() => File.Exists(log));
        var command = File.ReadAllText(log);
        Assert.Contains("-Xmx4096M", command);
        Assert.Contains("cpw.mods.bootstraplauncher.BootstrapLauncher --username Steve --uuid 8667ba71b85a4004af54457a9734eed7", command);
        Assert.Contains($"--accessToken {steve.AccessToken} --version 1.20.1-forge-47.4.0 --gameDir {install}", command);
        Assert.True(File.Exists(Path.Combine(install, "mods", "obroren-core-1.0.0.jar")));
        Assert.False(File.Exists(Path.Combine(install, "mods", "stray.jar")));

        string[] Presences() => Stand.ServerOutput().Skip(before).Where(line => line.StartsWith("discord: presence")).ToArray();
        await Stand.Until(() => play.IsEnabled && Presences().Length == 3);
        Assert.Equal(
        [
            "discord: presence Lancement de Minecraft | Minecraft 1.20.1-forge-47.4.0",
            "discord: presence Joue à ValviRo | Minecraft 1.20.1-forge-47.4.0",
            "discord: presence ValviRo Launcher | Dans le launcher"
        ], Presences());
    }

    [Fact]
    public async Task A_second_sync_downloads_nothing_and_only_stray_jars_in_mods_are_removed()
    {
        var config = Stand.Config();
        var mods = Directory.CreateDirectory(Path.Combine(config.Game.InstallDirectory, "mods", "old")).Parent!.FullName;
        File.WriteAllText(Path.Combine(mods, "old", "removed.jar"), "old");
        File.WriteAllText(Path.Combine(mods, "options.txt"), "kept");
        var sync = new ModpackSyncService(config);

        var first = await sync.SyncAsync(null, CancellationToken.None);
        var second = await sync.SyncAsync(null, CancellationToken.None);

        Assert.Equal((2, 1), (first.DownloadedFiles, first.RemovedMods));
        Assert.Equal((0, 0), (second.DownloadedFiles, second.RemovedMods));
        Assert.Equal(["obroren-core-1.0.0.jar", "options.txt"], Directory.EnumerateFiles(mods, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task A_file_whose_checksum_differs_or_that_leaves_the_install_folder_is_refused_and_a_root_path_is_fetched_from_the_host()
    {
        var config = Stand.Config();
        var content = Encoding.UTF8.GetBytes("mod");
        var otherHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("other")));
        using var host = new HttpListener { Prefixes = { "http://127.0.0.1:18766/" } };
        host.Start();
        _ = Task.Run(async () =>
        {
            while (host.IsListening)
            {
                var context = await host.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/checksum.json" => Encoding.UTF8.GetBytes($$"""{"version":"1","files":[{"path":"mods/a.jar","url":"a.jar","sha256":"{{otherHash}}","size":3}]}"""),
                    "/modpack/rooted.json" => Encoding.UTF8.GetBytes($$"""{"version":"1","files":[{"path":"mods/a.jar","url":"/a.jar","sha256":"{{Convert.ToHexString(SHA256.HashData(content))}}","size":3}]}"""),
                    "/unsafe.json" => Encoding.UTF8.GetBytes($$"""{"version":"1","files":[{"path":"../escape.jar","url":"a.jar","sha256":"{{otherHash}}","size":3}]}"""),
                    _ => content
                };
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var checksum = new ModpackSyncService(config with { Services = config.Services with { ManifestUrl = "http://127.0.0.1:18766/checksum.json" } });
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => checksum.SyncAsync(null, CancellationToken.None));
        Assert.Equal("Somme SHA-256 incorrecte pour mods/a.jar.", refused.Message);
        Assert.Empty(Directory.EnumerateFiles(config.Game.InstallDirectory, "*", SearchOption.AllDirectories));

        var unsafePath = new ModpackSyncService(config with { Services = config.Services with { ManifestUrl = "http://127.0.0.1:18766/unsafe.json" } });
        refused = await Assert.ThrowsAsync<InvalidDataException>(() => unsafePath.SyncAsync(null, CancellationToken.None));
        Assert.Equal("Chemin interdit dans le manifeste : ../escape.jar", refused.Message);
        Assert.False(File.Exists(Path.Combine(config.Game.InstallDirectory, "..", "escape.jar")));

        var rooted = new ModpackSyncService(config with { Services = config.Services with { ManifestUrl = "http://127.0.0.1:18766/modpack/rooted.json" } });
        await rooted.SyncAsync(null, CancellationToken.None);
        Assert.Equal("mod", File.ReadAllText(Path.Combine(config.Game.InstallDirectory, "mods", "a.jar")));
    }
}
