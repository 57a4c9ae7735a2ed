/*
 * Reads launcher.json from the application folder into records of service addresses and game
 * settings, which the services take in their constructors.
 */
using System.Text.Json;

namespace ValviRo.Launcher.Configuration;

public sealed record LauncherConfig(ServicesConfig Services, GameConfig Game)
{
    /// <summary>
    /// Web defaults match property names without regard to case, so azuriomUrl fills AzuriomUrl.
    /// </summary>
    public static LauncherConfig Load() =>
        JsonSerializer.Deserialize<LauncherConfig>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("launcher.json est vide.");
}

public sealed record ServicesConfig(string AzuriomUrl, string ManifestUrl, string UpdateManifestUrl, string MinecraftServer);

public sealed record GameConfig(string InstallDirectory, int DefaultRamMb, string Version);
