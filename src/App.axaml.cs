/*
 * Starts the desktop app and chains its windows. It turns on Discord presence, which is shut down
 * on exit, loads the configuration and builds services that are shared by every window. It then
 * shows an update window first. That window gets a factory for the login window, and a successful
 * login builds the main window with the session it returns.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CmlLib.Core.Auth;
using ValviRo.Launcher.Configuration;
using ValviRo.Launcher.Services;

namespace ValviRo.Launcher;

public sealed class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DiscordRpcManager.Initialize();
            desktop.Exit += (_, _) => DiscordRpcManager.Shutdown();
            
            var config = LauncherConfig.Load();
            var modpackSync = new ModpackSyncService(config);
            var updates = new LauncherUpdateService(config);
            var azuriom = new AzuriomAuthService(config);
            var sessions = new SessionStore();

            // UpdateWindow receives a factory instead of a ready window, so it decides when the
            // login window is created.
            desktop.MainWindow = new UpdateWindow(updates, () =>
            {
                var login = new LoginWindow(config, azuriom, sessions, session =>
                {
                    var mainWindow = new MainWindow(
                        config,
                        azuriom,
                        modpackSync,
                        new MinecraftServerStatusService(config),
                        new MinecraftGameService(config, modpackSync),
                        new NewsService(config),
                        sessions,
                        updates,
                        session);

                    // Reassigning MainWindow points the desktop lifetime at the new window before
                    // it is shown.
                    desktop.MainWindow = mainWindow;
                    mainWindow.Show();
                });

                return login;
            });
        }

        // The base call runs after MainWindow is set.
        base.OnFrameworkInitializationCompleted();
    }
}
