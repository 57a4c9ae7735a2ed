/*
 * Keeps saved accounts, tokens included, as an indented JSON list in the user's application-data
 * folder. Each save or removal reads the whole list, edits it and writes it back, and a missing
 * file reads as an empty list.
 */
using System.Text.Json;

namespace ValviRo.Launcher.Services;

public sealed class SessionStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObroRen", "sessions.json");

    public async Task<IReadOnlyList<AzuriomLoginResult>> LoadAllAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
            return [];

        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<List<AzuriomLoginResult>>(stream, cancellationToken: cancellationToken) ?? [];
    }

    public async Task SaveAsync(AzuriomLoginResult session, CancellationToken cancellationToken) =>
        await WriteAsync([session, .. (await LoadAllAsync(cancellationToken)).Where(account => !SameAccount(account, session))], cancellationToken);

    public async Task RemoveAsync(AzuriomLoginResult session, CancellationToken cancellationToken) =>
        await WriteAsync((await LoadAllAsync(cancellationToken)).Where(account => !SameAccount(account, session)).ToList(), cancellationToken);

    /// <summary>
    /// Accounts match by UUID, or by username where the UUID is null, ignoring case, so two results
    /// that both lack both values count as the same account.
    /// </summary>
    public static bool SameAccount(AzuriomLoginResult? first, AzuriomLoginResult? second) =>
        first is not null && second is not null
        && string.Equals(first.Uuid ?? first.Username, second.Uuid ?? second.Username, StringComparison.OrdinalIgnoreCase);

    private async Task WriteAsync(List<AzuriomLoginResult> accounts, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(accounts, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
    }
}
