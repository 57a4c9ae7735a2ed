/*
 * Starts the game for a logged-in account, using the version named in the configuration and the
 * folder that the modpack sync fills. The launch is built only after the sync finishes, and a sync
 * failure stops it. The started process is returned for the caller to track.
 */
using System.Diagnostics;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.ProcessBuilder;
using ValviRo.Launcher.Configuration;

namespace ValviRo.Launcher.Services;

public sealed class MinecraftGameService
{
    private readonly LauncherConfig _config;
    private readonly ModpackSyncService _modpackSync;

    public MinecraftGameService(LauncherConfig config, ModpackSyncService modpackSync)
    {
        _config = config;
        _modpackSync = modpackSync;
    }

    public string Version => _config.Game.Version;

    // Syncs the modpack, then starts the Forge version it installed with the account and the chosen memory.
    public async Task<Process> LaunchAsync(AzuriomLoginResult account, int ramMb, IProgress<SyncProgress>? progress, CancellationToken cancellationToken)
    {
        await _modpackSync.SyncAsync(progress, cancellationToken);
        var launcher = new MinecraftLauncher(new MinecraftPath(_modpackSync.InstallDirectory));
        var process = await launcher.BuildProcessAsync(Version, new MLaunchOption
        {
            Session = new MSession(account.Username, account.AccessToken, account.Uuid),
            MaximumRamMb = ramMb
        });
        process.Start();
        return process;
    }
}
