/*
 * Holds one process-wide Discord Rich Presence client in a static field. Initialize creates it
 * once and shows the launcher presence. The Set methods replace the presence and do nothing while
 * the field is null, whether before a successful Initialize or after Shutdown. Every call catches
 * its own exceptions, so Discord failures never reach callers. Shutdown disposes and clears the
 * client, so a later Initialize can build a new one.
 */
using DiscordRPC;

namespace ValviRo.Launcher;

public static class DiscordRpcManager
{
    private static DiscordRpcClient? _client;

    private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    private const string LargeImageKey = "nemp_1_1_";
    private const string LargeImageText = "ValviRo";

    public static void Initialize()
    {
        // Repeated calls keep the existing client instead of opening a second connection.
        if (_client != null)
            return;

        try
        {
            _client = new DiscordRpcClient(ApplicationId);
            _client.Initialize();

            SetLauncher();
        }
        catch
        {
            // If the constructor, Initialize or SetLauncher throws, the client is disposed and the
            // field reset, so the Set methods stay no-ops.
            _client?.Dispose();
            _client = null;
        }
    }

    public static void SetLauncher()
    {
        if (_client == null)
            return;

        try
        {
            // Timestamps.Now restarts Discord's elapsed timer each time the launcher state is
            // shown.
            _client.SetPresence(new RichPresence
            {
                Details = "ValviRo Launcher",
                State = "Dans le launcher",
                Assets = new Assets
                {
                    LargeImageKey = LargeImageKey,
                    LargeImageText = LargeImageText
                },
                Timestamps = Timestamps.Now
            });
        }
        catch
        {
            // Discord ne doit jamais crasher le launcher.
        }
    }

    /// <summary>
    /// Only the State line carries the version, for example version "1.20.1" shows "Minecraft
    /// 1.20.1".
    /// </summary>
    public static void SetLaunchingMinecraft(string version)
    {
        if (_client == null)
            return;

        try
        {
            _client.SetPresence(new RichPresence
            {
                Details = "Lancement de Minecraft",
                State = $"Minecraft {version}",
                Assets = new Assets
                {
                    LargeImageKey = LargeImageKey,
                    LargeImageText = LargeImageText
                },
                Timestamps = Timestamps.Now
            });
        }
        catch
        {
        }
    }

    public static void SetPlayingMinecraft(string version)
    {
        if (_client == null)
            return;

        try
        {
            // A new timestamp here makes the elapsed time count from when play began rather than
            // from launch.
            _client.SetPresence(new RichPresence
            {
                Details = "Joue à ValviRo",
                State = $"Minecraft {version}",
                Assets = new Assets
                {
                    LargeImageKey = LargeImageKey,
                    LargeImageText = LargeImageText
                },
                Timestamps = Timestamps.Now
            });
        }
        catch
        {
        }
    }

    public static void Shutdown()
    {
        try
        {
            _client?.Dispose();
        }
        catch
        {
        }

        // The field is cleared even if Dispose threw, so later calls skip the old client.
        _client = null;
    }
}
