using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ValviRo.Launcher;
using ValviRo.Launcher.Configuration;
using ValviRo.Launcher.Services;

[assembly: AvaloniaTestApplication(typeof(ObroRen.Launcher.Tests.Stand))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroRen.Launcher.Tests;

// The launcher as its users run it, headless: the stand-ins from stubs/ on the shipped config's
// addresses, a temporary user folder, stubs/minecraft first on PATH, and a system opener that
// writes down what it was asked to open.
public static class Stand
{
    public static readonly string Root = Directory.CreateTempSubdirectory("obroren-tests-").FullName;
    public static readonly string OpenedLog = Path.Combine(Root, "opened.txt");
    private static readonly List<string> ServerLog = [];
    public static readonly string Data = Path.Combine(Root, "data");
    /// <summary>
    /// Declared last because StartServer reads Root, OpenedLog, ServerLog and Data, and static
    /// field initializers run in textual order. If StartServer throws, every later use of Stand
    /// fails with a TypeInitializationException.
    /// </summary>
    private static readonly Process Server = StartServer();

    public static string[] ServerOutput() { lock (ServerLog) return ServerLog.ToArray(); }

    // Each test's App gets the desktop lifetime that the program starts with (the headless session sets none).
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // AppBuilder keeps the lifetime in a private field. OnExplicitShutdown keeps the
        // application alive when the update or login window closes between tests.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        return builder;
    }

    private static Process StartServer()
    {
        // The launcher's saved files land under Root, where Config() deletes them before each
        // test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "config", "ObroRen"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Root);
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        // The fake opener appends its first argument to OpenedLog, which Opened() reads back.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{OpenedLog}'\n");
        // rwxr-xr-x, so the shell can run the script.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var repository = AppContext.BaseDirectory;
        // The repository root is the nearest ancestor of the build output that has a stubs folder.
        while (!Directory.Exists(Path.Combine(repository, "stubs")))
            repository = Path.GetDirectoryName(repository)!;
        // bin comes first so this xdg-open shadows any system one.
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{Path.Combine(repository, "stubs", "minecraft")}:{Environment.GetEnvironmentVariable("PATH")}");

        var data = Data;
        foreach (var file in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        var server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "ObroRen.StubServer.dll"), "--data", data }, RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        var log = ServerLog; // the handler runs before this class is ready, so it keeps the list itself
        var ready = new ManualResetEventSlim();
        server.OutputDataReceived += (_, line) =>
        {
            lock (log) log.Add(line.Data ?? "");
            if (line.Data?.StartsWith("Stand-ins ready") == true) ready.Set();
        };
        server.BeginOutputReadLine();
        // Waits up to 30 seconds for the ready line before any test uses the addresses.
        Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "the stand-ins did not start");
        return server;
    }

    // The shipped config, with a new install folder; the saved accounts and settings start empty.
    public static LauncherConfig Config()
    {
        _ = Server;
        foreach (var file in new[] { "sessions.json", "launcher-settings.json" })
            File.Delete(Path.Combine(Root, "config", "ObroRen", file));
        // File.Delete does nothing when the file is missing, so this also works on the first run.
        File.Delete(OpenedLog);
        var config = LauncherConfig.Load();
        // A fresh folder per call keeps game files from one test out of the next.
        return config with { Game = config.Game with { InstallDirectory = Directory.CreateDirectory(Path.Combine(Root, "game-" + Guid.NewGuid().ToString("N"))).FullName } };
    }

    public static IClassicDesktopStyleApplicationLifetime Desktop =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    public static MainWindow MainWindow(LauncherConfig config, AzuriomLoginResult session,
        MinecraftServerStatusService? serverStatus = null, NewsService? news = null)
    {
        var modpackSync = new ModpackSyncService(config);
        return new MainWindow(config, new AzuriomAuthService(config), modpackSync, serverStatus ?? new MinecraftServerStatusService(config),
            new MinecraftGameService(config, modpackSync), news ?? new NewsService(config), new SessionStore(), new LauncherUpdateService(config), session);
    }

    public static Task<AzuriomLoginResult> SignIn(LauncherConfig config, string identity, string password, string? code = null) =>
        new AzuriomAuthService(config).LoginAsync(identity, password, code, CancellationToken.None);

    public static string[] Opened() => File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : [];

    /// <summary>
    /// Tests run on the UI thread, so pending dispatcher jobs are run between checks. The check
    /// repeats every 20 ms and fails once the time limit passes.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "the launcher did not get there in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static T Named<T>(this Control window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Matches only string content. First throws when no such button exists.
    /// </summary>
    public static Button Button(this ILogical root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(button => button.Content as string == text);

    public static void Press(this Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static string Text(this Control control) =>
        string.Join(" | ", control.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));
}
