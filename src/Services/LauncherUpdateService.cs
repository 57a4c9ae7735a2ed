/*
 * Checks a published manifest for a newer launcher build, downloads its installer to a temporary
 * folder and starts it. CheckAsync returns the manifest only when its version is above this
 * assembly's. DownloadAsync then streams the file named by that record while reporting
 * percentages, and keeps the file only if its SHA-256 matches the manifest. StartInstaller runs
 * the path that DownloadAsync returns.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ValviRo.Launcher.Configuration;

namespace ValviRo.Launcher.Services;

public sealed class LauncherUpdateService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Uri _manifestUri;

    public LauncherUpdateService(LauncherConfig config)
    {
        _manifestUri = new Uri(config.Services.UpdateManifestUrl);
    }

    private static readonly Version CurrentVersion = typeof(LauncherUpdateService).Assembly.GetName().Version!;

    public async Task<LauncherUpdate?> CheckAsync(CancellationToken cancellationToken)
    {
        var update = await _http.GetFromJsonAsync<LauncherUpdate>(_manifestUri, new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken)
            ?? throw new InvalidDataException("Le manifeste de mise à jour est vide.");
        return update.Version > CurrentVersion ? update : null;
    }

    public async Task<string> DownloadAsync(LauncherUpdate update, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // A relative Url resolves against the manifest's own address, so files/setup.exe lands
        // beside update.json; an absolute Url is used as it is.
        var downloadUri = new Uri(_manifestUri, update.Url);
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ObroRen-update")).FullName;
        var installerPath = Path.Combine(directory, Path.GetFileName(downloadUri.LocalPath));

        using var response = await _http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length the total is 0, so every report during the copy is 0 and only
        // the final 100 after the hash check shows progress.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = File.Create(installerPath))
        {
            var buffer = new byte[81920];
            long written = 0;
            int read;
            progress.Report(0);
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                written += read;
                progress.Report(total > 0 ? written * 100.0 / total : 0);
            }
        }

        await using (var installer = File.OpenRead(installerPath))
        {
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(installer, cancellationToken));
            if (hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                progress.Report(100);
                return installerPath;
            }
        }

        // Reached only on a mismatch, after the using block has closed the read stream, so no open
        // handle blocks the deletion.
        File.Delete(installerPath);
        throw new InvalidDataException($"Somme SHA-256 incorrecte pour la mise à jour {update.Version}.");
    }

    public static void StartInstaller(string path)
    {
        // Outside Windows the created file has no execute bit, so execute is added for user, group
        // and others before the file is started.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
    }
}

public sealed record LauncherUpdate(Version Version, string Url, string Sha256);
