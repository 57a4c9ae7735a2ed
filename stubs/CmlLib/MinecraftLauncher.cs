// Stand-in for the CmlLib.Core library, which the package registry does not serve: only the members
// that MinecraftGameService calls. It reads the version JSON that the modpack installed under
// versions/<name>/<name>.json and builds the java process that starts that version.
using System.Diagnostics;
using System.Text.Json;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core;

public sealed class MinecraftPath(string basePath)
{
    public string BasePath { get; } = Path.GetFullPath(basePath);
}

public sealed class MinecraftLauncher(MinecraftPath path)
{
    /// <summary>
    /// Unlike CmlLib, which follows inheritsFrom to merge a Forge version with its parent, extracts
    /// natives and builds the arguments the version JSON lists, this stub reads only mainClass and
    /// libraries from the named JSON and passes a fixed set of game arguments.
    /// </summary>
    public async Task<Process> BuildProcessAsync(string versionName, MLaunchOption option)
    {
        var versionDirectory = Path.Combine(path.BasePath, "versions", versionName);
        var versionJson = Path.Combine(versionDirectory, versionName + ".json");
        if (!File.Exists(versionJson))
            throw new FileNotFoundException($"Version {versionName} is not installed: {versionJson} is missing.", versionJson);

        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(versionJson));
        var version = document.RootElement;
        var mainClass = version.GetProperty("mainClass").GetString()
            ?? throw new InvalidDataException($"{versionJson} names no mainClass.");
        var classPath = version.TryGetProperty("libraries", out var libraries)
            ? libraries.EnumerateArray().Select(library => LibraryPath(library.GetProperty("name").GetString()!)).ToList()
            : [];
        classPath.Add(Path.Combine(versionDirectory, versionName + ".jar"));

        var start = new ProcessStartInfo("java") { WorkingDirectory = path.BasePath, UseShellExecute = false };
        start.ArgumentList.Add($"-Xmx{option.MaximumRamMb}M");
        start.ArgumentList.Add("-cp");
        start.ArgumentList.Add(string.Join(Path.PathSeparator, classPath));
        start.ArgumentList.Add(mainClass);
        foreach (var (name, value) in new[]
        {
            ("--username", option.Session?.Username), ("--uuid", option.Session?.UUID),
            ("--accessToken", option.Session?.AccessToken), ("--version", versionName), ("--gameDir", path.BasePath)
        })
        {
            start.ArgumentList.Add(name);
            start.ArgumentList.Add(value ?? "");
        }

        return new Process { StartInfo = start };
    }

    // "group:artifact:version" stands at libraries/group/as/folders/artifact/version/artifact-version.jar.
    private string LibraryPath(string coordinates)
    {
        var parts = coordinates.Split(':');
        if (parts.Length < 3)
            throw new InvalidDataException($"Invalid library name: {coordinates}");
        return Path.Combine([path.BasePath, "libraries", .. parts[0].Split('.'), parts[1], parts[2], $"{parts[1]}-{parts[2]}.jar"]);
    }
}
