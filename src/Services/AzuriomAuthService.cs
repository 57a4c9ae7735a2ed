/*
 * Calls the website's authentication API, where login, token check and logout are JSON POSTs under
 * the configured site address. Login and verify share one parser that maps any answer to an
 * AzuriomLoginResult, so a refusal comes back as IsSuccess false with the server's message instead
 * of an exception. VerifyAsync alone turns a refusal into InvalidOperationException, and
 * LogoutAsync simply throws on an error status. A two-factor request is flagged apart, so the
 * caller can call LoginAsync again with the code.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ValviRo.Launcher.Configuration;

namespace ValviRo.Launcher.Services;

public sealed class AzuriomAuthService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Uri _baseUri;

    public AzuriomAuthService(LauncherConfig config)
    {
        // Forcing one trailing slash keeps a base path: relative resolution replaces the last
        // segment, so sub/ plus api/auth/verify gives sub/api/auth/verify, while a bare sub would
        // be dropped.
        _baseUri = new Uri(config.Services.AzuriomUrl.TrimEnd('/') + "/");
    }

    public Task<AzuriomLoginResult> LoginAsync(string identity, string password, string? twoFactorCode, CancellationToken cancellationToken) =>
        PostAsync("api/auth/authenticate", new { email = identity, password, code = twoFactorCode ?? "" }, cancellationToken);

    public async Task<AzuriomLoginResult> VerifyAsync(string accessToken, CancellationToken cancellationToken)
    {
        var result = await PostAsync("api/auth/verify", new { access_token = accessToken }, cancellationToken);
        return result.IsSuccess ? result : throw new InvalidOperationException(result.Message ?? "Session expirée.");
    }

    public async Task LogoutAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, "api/auth/logout"), new { access_token = accessToken }, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    // The site answers refusals with an error status and a JSON body that carries its message.
    private async Task<AzuriomLoginResult> PostAsync(string path, object body, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri, path), body, cancellationToken);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        string? Text(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        // Checked first because the two-factor answer arrives with an error status, which the next
        // check would otherwise report as a plain refusal.
        if (Text(json, "status") == "pending" && Text(json, "reason") == "2fa")
            return new AzuriomLoginResult(false, true, Text(json, "message"), null, null, null, null, null);
        if (!response.IsSuccessStatusCode || Text(json, "access_token") is null)
            return new AzuriomLoginResult(false, false, Text(json, "message"), null, null, null, null, null);

        // role is a nested object whose name is taken; Text gives null for any field that is
        // missing or not a string.
        return new AzuriomLoginResult(true, false, null, Text(json, "username"), Text(json, "uuid"),
            json.TryGetProperty("role", out var role) ? Text(role, "name") : null, Text(json, "avatar"), Text(json, "access_token"));
    }
}

public sealed record AzuriomLoginResult(
    bool IsSuccess,
    bool RequiresTwoFactor,
    string? Message,
    string? Username,
    string? Uuid,
    string? Role,
    string? Avatar,
    string? AccessToken);
