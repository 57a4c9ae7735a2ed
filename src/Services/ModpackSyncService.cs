/*
 * Brings a local install directory in line with a remote JSON manifest. The manifest is fetched
 * and validated, then each listed file is checked against disk by size and SHA-256, and only
 * mismatched files are downloaded. Each download goes to a temporary file that is verified before
 * it replaces the target. After that, unlisted .jar files under mods are deleted and the manifest
 * is saved locally. The shared state is the HttpClient, the manifest URI and InstallDirectory, all
 * fixed at construction. The steps must run in this order: validate, compare, download, clean up,
 * write the local manifest.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ValviRo.Launcher.Configuration;

namespace ValviRo.Launcher.Services;

public sealed class ModpackSyncService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private const int MaximumFileCount = 10_000;
    /// <summary>
    /// 2 GiB, i.e. 2,147,483,648 bytes; enforced per entry in ValidateManifest.
    /// </summary>
    private const long MaximumFileSize = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Written into InstallDirectory only after downloads and cleanup have both succeeded.
    /// </summary>
    private const string LocalManifestName = ".valviro-manifest.json";

    /// <summary>
    /// One client is reused for the manifest request and for every file download.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Stays null when the configured URL is missing, relative or not http/https, and SyncAsync
    /// then skips synchronization entirely.
    /// </summary>
    private readonly Uri? _manifestUri;

    public ModpackSyncService(LauncherConfig config)
    {
        if (Uri.TryCreate(config.Services.ManifestUrl, UriKind.Absolute, out var parsedManifestUri)
            && (parsedManifestUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || parsedManifestUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
        {
            _manifestUri = parsedManifestUri;
        }

        // Resolved once here; every target path, the mods cleanup and the local manifest path are
        // built from it.
        InstallDirectory = ResolveInstallDirectory(config.Game.InstallDirectory);
    }

    public string InstallDirectory { get; }

    /// <summary>
    /// Empty or whitespace input falls back to the roaming application data folder. Otherwise
    /// environment variables are expanded and the result is made absolute, so a relative path
    /// resolves against the current working directory.
    /// </summary>
    private static string ResolveInstallDirectory(string configuredPath)
    {
        var defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObroRen");

        if (string.IsNullOrWhiteSpace(configuredPath))
            return defaultPath;

        // Never trust a Windows profile path copied into a Linux config file.
        if (!OperatingSystem.IsWindows()
            && configuredPath.Contains("%APPDATA%", StringComparison.OrdinalIgnoreCase))
        {
            return defaultPath;
        }

        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath));
    }

    /// <summary>
    /// Returns HasModpack false with zero counts when no manifest URI is configured; otherwise
    /// returns the manifest version plus download and removal counts.
    /// </summary>
    public async Task<SyncResult> SyncAsync(IProgress<SyncProgress>? progress, CancellationToken cancellationToken)
    {
        if (_manifestUri is null)
        {
            progress?.Report(new SyncProgress("Aucun modpack configuré — étape ignorée", 0, 0, 100));
            return new SyncResult(null, 0, 0, InstallDirectory, false);
        }

        progress?.Report(new SyncProgress("Lecture du manifeste…", 0, 0, 0));
        // HTTP and JSON errors propagate as thrown; a body that deserializes to null becomes
        // InvalidOperationException.
        var manifest = await _http.GetFromJsonAsync<ModpackManifest>(_manifestUri, cancellationToken)
            ?? throw new InvalidOperationException("Le manifeste distant est vide ou invalide.");
        // Must precede GetSafeTargetPath, which relies on every Path being non-empty.
        ValidateManifest(manifest);

        Directory.CreateDirectory(InstallDirectory);

        var pendingFiles = new List<(ManifestFile File, string TargetPath)>();
        // This first pass only compares, so the total byte count is known before any progress
        // percentage is reported.
        foreach (var manifestFile in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var targetPath = GetSafeTargetPath(manifestFile.Path);
            if (!await MatchesAsync(targetPath, manifestFile, cancellationToken))
                pendingFiles.Add((manifestFile, targetPath));
        }

        // Cannot overflow long: at most 10,000 entries of at most 2 GiB each.
        var totalBytes = pendingFiles.Sum(item => item.File.Size);
        var completedBytes = 0L;
        var completedFiles = 0;

        foreach (var (manifestFile, targetPath) in pendingFiles)
        {
            var fileName = manifestFile.Path.Replace('\\', '/');
            progress?.Report(new SyncProgress(
                $"Téléchargement de {fileName}",
                completedFiles,
                pendingFiles.Count,
                Percentage(completedBytes, totalBytes)));

            // The callback receives bytes downloaded so far for this file, added to earlier files'
            // bytes: with 300 total, 100 done and 50 of the current file, it reports 50%.
            var bytes = await DownloadFileAsync(
                manifestFile,
                targetPath,
                completedAdditionalBytes => progress?.Report(new SyncProgress(
                    $"Téléchargement de {fileName}",
                    completedFiles,
                    pendingFiles.Count,
                    Percentage(completedBytes + completedAdditionalBytes, totalBytes))),
                cancellationToken);

            // After verification this equals manifestFile.Size.
            completedBytes += bytes;
            completedFiles++;
        }

        // Cleanup only runs once every download succeeded, so a failed sync never removes existing
        // mods.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new SyncProgress("Nettoyage des mods obsolètes…", pendingFiles.Count, pendingFiles.Count, 100));
        var removedMods = RemoveObsoleteMods(manifest, cancellationToken);

        var localManifestPath = Path.Combine(InstallDirectory, LocalManifestName);
        try
        {
            await File.WriteAllTextAsync(localManifestPath,
                JsonSerializer.Serialize(manifest, JsonOptions), cancellationToken);
        }
        catch (IOException exception)
        {
            throw new IOException($"Écriture du manifeste local ({localManifestPath}) : {exception.Message}", exception);
        }

        progress?.Report(new SyncProgress("Installation à jour", pendingFiles.Count, pendingFiles.Count, 100));
        return new SyncResult(manifest.Version, pendingFiles.Count, removedMods, InstallDirectory, true);
    }

    /// <summary>
    /// Deletes every .jar anywhere under mods whose install-relative, slash-normalized path is not
    /// listed in the manifest, compared case-insensitively; non-jar files are kept. A manifest
    /// entry "mods\a.jar" therefore protects mods/a.jar on disk.
    /// </summary>
    private int RemoveObsoleteMods(ModpackManifest manifest, CancellationToken cancellationToken)
    {
        var modsDirectory = Path.Combine(InstallDirectory, "mods");
        if (!Directory.Exists(modsDirectory))
            return 0;

        var managedPaths = manifest.Files
            .Select(file => file.Path.Replace('\\', '/'))
            .Where(path => path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var removed = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(modsDirectory, "*.jar", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(InstallDirectory, file).Replace('\\', '/');
                if (managedPaths.Contains(relative))
                    continue;

                File.Delete(file);
                removed++;
            }
        }
        catch (IOException exception)
        {
            // Both error kinds are rethrown as IOException naming the mods directory, so callers
            // handle a single exception type.
            throw new IOException($"Nettoyage des mods obsolètes ({modsDirectory}) : {exception.Message}", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new IOException($"Nettoyage des mods obsolètes ({modsDirectory}) : accès refusé.", exception);
        }

        return removed;
    }

    /// <summary>
    /// Streams the body to targetPath plus ".download" while hashing it. The target is replaced
    /// only after hash and size both match, and the temporary file is deleted on any failure.
    /// </summary>
    private async Task<long> DownloadFileAsync(
        ManifestFile file,
        string targetPath,
        Action<long> reportBytes,
        CancellationToken cancellationToken)
    {
        var downloadUri = ResolveDownloadUri(file.Url);
        // The directory name is non-null because GetSafeTargetPath guarantees the target lies
        // under the install root.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        var temporaryPath = targetPath + ".download";

        try
        {
            using var response = await _http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // Rejects early when the server announces a different length; a missing Content-Length
            // skips this check.
            if (response.Content.Headers.ContentLength is { } contentLength && contentLength != file.Size)
                throw new InvalidDataException($"Taille annoncée incorrecte pour {file.Path}.");

            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None,
                81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Hashing while writing avoids reading the file back for verification.
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(81920);
            var downloaded = 0L;

            try
            {
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hasher.AppendData(buffer, 0, read);
                    downloaded += read;
                    reportBytes(downloaded);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // The stream is closed explicitly so File.Move can rename the file; the later
            // scope-end dispose does nothing more.
            await output.FlushAsync(cancellationToken);
            await output.DisposeAsync();

            var hash = Convert.ToHexString(hasher.GetHashAndReset());
            if (!hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Somme SHA-256 incorrecte pour {file.Path}.");
            if (downloaded != file.Size)
                throw new InvalidDataException($"Taille incorrecte pour {file.Path}.");

            // Overwrite replaces an outdated or corrupt existing file in one step.
            File.Move(temporaryPath, targetPath, overwrite: true);
            return downloaded;
        }
        catch (IOException exception)
        {
            // Don't keep a partial download around if we couldn't write the file.
            try { File.Delete(temporaryPath); } catch { }
            // Wraps the error with the manifest path and the local target so the failing file is
            // identifiable.
            throw new IOException($"Mise à jour de {file.Path} ({targetPath}) : {exception.Message}", exception);
        }
        catch
        {
            // Cancellation, HTTP and verification errors are rethrown unchanged after the
            // temporary file is removed.
            try { File.Delete(temporaryPath); } catch { }
            throw;
        }
    }

    private Uri ResolveDownloadUri(string url)
    {
        if (url.StartsWith('/') || !Uri.TryCreate(url, UriKind.Absolute, out var absolute))
            return new Uri(_manifestUri!, url);

        if (!absolute.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !absolute.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"URL de téléchargement non autorisée : {url}");
        }

        return absolute;
    }

    /// <summary>
    /// Normalizes the combined path and requires it to stay under the root. The trailing separator
    /// keeps a sibling such as ObroRen2 from passing as ObroRen. Entries like "../x" or absolute
    /// paths throw.
    /// </summary>
    private string GetSafeTargetPath(string relativePath)
    {
        var root = Path.GetFullPath(InstallDirectory) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Chemin interdit dans le manifeste : {relativePath}");

        return target;
    }

    /// <summary>
    /// The size check comes first so a file is hashed only when its length already matches.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
            return false;

        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateManifest(ModpackManifest manifest)
    {
        // Missing Files or Version rejects the whole manifest before any entry is examined.
        if (string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files is null)
            throw new InvalidDataException("Le manifeste est incomplet.");
        if (manifest.Files.Count > MaximumFileCount)
            throw new InvalidDataException("Le manifeste contient trop de fichiers.");

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // Sha256 must be exactly 64 hex characters in either case, matching the uppercase
            // output of Convert.ToHexString compared case-insensitively.
            if (string.IsNullOrWhiteSpace(file.Path)
                || string.IsNullOrWhiteSpace(file.Url)
                || file.Size < 0
                || file.Size > MaximumFileSize
                || file.Sha256.Length != 64
                || !file.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException($"Entrée de manifeste invalide : {file.Path}");
            }

            // Duplicates are detected after slash normalization and ignoring case, so "Mods\A.jar"
            // and "mods/a.jar" collide.
            var comparablePath = file.Path.Replace('\\', '/');
            if (!paths.Add(comparablePath))
                throw new InvalidDataException($"Fichier présent plusieurs fois dans le manifeste : {file.Path}");
        }
    }

    /// <summary>
    /// A zero total, for example when nothing needs downloading, reports 100 rather than dividing
    /// by zero.
    /// </summary>
    private static double Percentage(long completed, long total) =>
        total <= 0 ? 100 : completed * 100.0 / total;
}

public sealed record ModpackManifest(string Version, IReadOnlyList<ManifestFile> Files);

public sealed record ManifestFile(string Path, string Url, string Sha256, long Size);

/// <summary>
/// Percentage ranges from 0 to 100; CompletedFiles and TotalFiles count only files that needed
/// downloading.
/// </summary>
public sealed record SyncProgress(string Status, int CompletedFiles, int TotalFiles, double Percentage);

/// <summary>
/// Version is null and HasModpack false only when no manifest URI was configured.
/// </summary>
public sealed record SyncResult(string? Version, int DownloadedFiles, int RemovedMods, string InstallDirectory, bool HasModpack);
