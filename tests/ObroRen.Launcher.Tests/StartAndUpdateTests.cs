/*
 * Tests the launcher's self-update flow under Avalonia's headless runner. At startup an
 * UpdateWindow appears before the LoginWindow. A newer published version is downloaded and its
 * installer started, and the main window asks first through an owned dialog. A download whose
 * SHA-256 differs throws and is deleted. Publish bumps the version in update.json until its using
 * block ends, and installer runs are detected by a trace file that tests delete first so an
 * earlier run can't satisfy the wait.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ValviRo.Launcher;
using ValviRo.Launcher.Services;

namespace ObroRen.Launcher.Tests;

public sealed class StartAndUpdateTests
{
    /// <summary>
    /// Creating the folder up front means the later File.Delete calls never fail on a missing
    /// directory.
    /// </summary>
    private static readonly string InstallerTrace = Path.Combine(
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ObroRen-update")).FullName, "ObroRen-Launcher-Setup.sh.log");

    [AvaloniaFact]
    public async Task Start_checks_for_an_update_then_opens_the_login_window()
    {
        Stand.Config();
        var desktop = Stand.Desktop;
        // Startup logic runs directly, so the desktop's MainWindow can be inspected right after.
        Application.Current!.OnFrameworkInitializationCompleted();

        Assert.IsType<UpdateWindow>(desktop.MainWindow);
        desktop.MainWindow!.Show();
        await Stand.Until(() => desktop.MainWindow is LoginWindow { IsVisible: true });
    }

    [AvaloniaFact]
    public async Task A_newer_launcher_is_downloaded_checked_and_its_installer_started()
    {
        var config = Stand.Config();
        File.Delete(InstallerTrace);
        var opened = false;
        using (Publish("1.1.0"))
        {
            // The factory only records a call; while an update is installing, the next window must
            // never be opened.
            var window = new UpdateWindow(new LauncherUpdateService(config), () => { opened = true; return new Window(); });
            window.Show();
            await Stand.Until(() => File.Exists(InstallerTrace) && !window.IsVisible);
        }

        Assert.False(opened);
    }

    [AvaloniaFact]
    public async Task The_main_window_asks_before_installing_a_newer_launcher()
    {
        var config = Stand.Config();
        File.Delete(InstallerTrace);
        using (Publish("1.0.1"))
        {
            var window = Stand.MainWindow(config, await Stand.SignIn(config, "Steve", "minecraft"));
            window.Show();
            await Stand.Until(() => window.OwnedWindows.Count == 1);
            var dialog = window.OwnedWindows[0];
            Assert.Contains("1.0.1", dialog.Text());
            dialog.Button("INSTALLER").Press();
            await Stand.Until(() => File.Exists(InstallerTrace) && !window.IsVisible);
        }
    }

    [Fact]
    public async Task An_installer_whose_sha256_differs_is_refused_and_deleted()
    {
        var updates = new LauncherUpdateService(Stand.Config());
        using (Publish("2.0.0"))
        {
            var update = await updates.CheckAsync(CancellationToken.None);
            Assert.Equal(new Version(2, 0, 0), update!.Version);
            // `with` copies the record, replacing only Sha256 so the downloaded file's hash
            // differs from it.
            var tampered = update with { Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(tampered, new Progress<double>(), CancellationToken.None));
        }

        // The refused installer must not stay on disk after the exception.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ObroRen-update", "ObroRen-Launcher-Setup.sh")));
    }

    // The stand-in publishes another version until disposed.
    private static IDisposable Publish(string version)
    {
        var path = Path.Combine(Stand.Data, "launcher", "update.json");
        // The exact original text is kept, so restoring writes it back unchanged rather than
        // reserialized.
        var original = File.ReadAllText(path);
        var published = JsonNode.Parse(original)!;
        published["version"] = version;
        File.WriteAllText(path, published.ToJsonString());
        return new Restore(() => File.WriteAllText(path, original));
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
