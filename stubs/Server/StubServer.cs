// Stand-in for the servers the ObroRen launcher talks to, all on 127.0.0.1, from a data folder:
// the ObroRen website (an Azuriom site with its AzAuth API), the host of the modpack and of the
// launcher updates, the Minecraft server's status ping (StubServer.Ping.cs) and the Discord
// client's IPC socket (StubServer.Discord.cs). Users, posts, the player counts, the modpack and the
// published launcher are read from the data folder; tokens are issued at login and checked.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObroRen.Stubs;

public sealed partial class StubServer(string dataDirectory, int httpPort, int pingPort) : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly CancellationTokenSource _stop = new();

    public string DataDirectory { get; } = Path.GetFullPath(dataDirectory);

    public void Start()
    {
        _http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        _http.Start();
        _ = AcceptHttpAsync();
        StartPing();
        StartDiscord();
        Console.WriteLine($"Site, modpack and updates: http://127.0.0.1:{httpPort}/  Minecraft status: 127.0.0.1:{pingPort}  Discord IPC: {_discordSocketPath}");
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Close();
        StopPing();
        StopDiscord();
    }

    private async Task AcceptHttpAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception) when (!_http.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    // Serves the status ping and the Discord socket: each connection is answered on its own task.
    private async Task AcceptAsync(Socket listener, Func<NetworkStream, Task> answer)
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            try { client = await listener.AcceptAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using var stream = new NetworkStream(client, ownsSocket: true);
                await answer(stream);
            });
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        Console.WriteLine($"{request.HttpMethod} {path}");
        try
        {
            var body = request.HasEntityBody ? JsonNode.Parse(request.InputStream) : null;
            string? Field(string name) => body?[name]?.GetValue<string>();
            var (status, type, content) = (request.HttpMethod, path) switch
            {
                ("POST", "/api/auth/authenticate") => Authenticate(Field("email"), Field("password"), Field("code")),
                ("POST", "/api/auth/verify") => Verify(Field("access_token")),
                ("POST", "/api/auth/logout") => Logout(Field("access_token")),
                ("GET", "/api/posts") => FileAnswer(Path.Combine(DataDirectory, "posts.json")),
                ("GET", _) when path.StartsWith("/api/skin-api/avatars/face/") =>
                    FileAnswer(Path.Combine(DataDirectory, "faces", Path.GetFileName(path))),
                ("GET", "/profile" or "/shop") => (200, "text/html", Encoding.UTF8.GetBytes($"<html><body><h1>ObroRen {path[1..]}</h1></body></html>")),
                ("GET", "/modpack/manifest.json") => Json(200, ModpackManifest()),
                ("GET", _) when path.StartsWith("/modpack/files/") =>
                    FileAnswer(Inside(Path.Combine(DataDirectory, "modpack"), path["/modpack/files/".Length..])),
                ("GET", "/launcher/update.json") => Json(200, UpdateManifest()),
                ("GET", _) when path.StartsWith("/launcher/files/") =>
                    FileAnswer(Inside(Path.Combine(DataDirectory, "launcher"), path["/launcher/files/".Length..])),
                _ => Json(404, new JsonObject { ["message"] = "Not found" })
            };
            await Reply(context, status, type, content);
        }
        catch (Exception exception)
        {
            Console.WriteLine($"  error: {exception.Message}");
            await Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(exception.Message));
        }
    }

    private static async Task Reply(HttpListenerContext context, int status, string type, byte[] content)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = content.Length;
        await context.Response.OutputStream.WriteAsync(content);
        context.Response.Close();
    }

    private (int, string, byte[]) Authenticate(string? identity, string? password, string? code)
    {
        var user = Users().FirstOrDefault(candidate =>
            string.Equals((string?)candidate["email"], identity, StringComparison.OrdinalIgnoreCase)
            || string.Equals((string?)candidate["username"], identity, StringComparison.OrdinalIgnoreCase));
        // Passwords are compared as plain text stored in users.json, unlike Azuriom, which checks
        // a password hash.
        if (user is null || (string?)user["password"] != password)
            return Refusal("invalid_credentials", "Ces identifiants ne correspondent pas à nos enregistrements.");

        // The expected code is a fixed string per user, whereas Azuriom's two-factor codes are
        // time-based one-time codes.
        var expectedCode = (string?)user["twoFactorCode"];
        if (expectedCode is not null && string.IsNullOrEmpty(code))
            return Json(422, new JsonObject { ["status"] = "pending", ["reason"] = "2fa", ["message"] = "Code de double authentification requis." });
        if (expectedCode is not null && code != expectedCode)
            return Refusal("invalid_2fa", "Le code de double authentification est invalide.");

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // Tokens live only in this dictionary, so restarting the stub invalidates every saved
        // session, while Azuriom keeps access tokens in its database.
        _tokens[token] = (string)user["username"]!;
        return Json(200, UserAnswer(user, token));
    }

    private (int, string, byte[]) Verify(string? token)
    {
        var user = token is not null && _tokens.TryGetValue(token, out var name)
            ? Users().FirstOrDefault(candidate => (string?)candidate["username"] == name)
            : null;
        return user is null ? Refusal("invalid_token", "Jeton d'accès invalide.") : Json(200, UserAnswer(user, token!));
    }

    private (int, string, byte[]) Logout(string? token)
    {
        if (token is not null)
            _tokens.TryRemove(token, out _);
        return Json(200, new JsonObject());
    }

    /// <summary>
    /// email_verified, money, banned and the role colour are fixed here, where Azuriom reports each
    /// account's own values.
    /// </summary>
    private static JsonObject UserAnswer(JsonNode user, string token) => new()
    {
        ["id"] = (int?)user["id"],
        ["username"] = (string?)user["username"],
        ["email"] = (string?)user["email"],
        ["uuid"] = (string?)user["uuid"],
        ["email_verified"] = true,
        ["money"] = 0,
        ["banned"] = false,
        ["role"] = new JsonObject { ["name"] = (string?)user["role"] ?? "Membre", ["color"] = "#68D625" },
        ["access_token"] = token
    };

    private List<JsonNode> Users() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(DataDirectory, "users.json")))!.AsArray().Select(user => user!).ToList();

    // The manifest lists every file of the modpack folder with its real size and SHA-256.
    private JsonObject ModpackManifest()
    {
        var root = Path.Combine(DataDirectory, "modpack");
        var files = new JsonArray();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order())
        {
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            files.Add(new JsonObject
            {
                ["path"] = relative,
                ["url"] = "files/" + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString)),
                ["sha256"] = Sha256(file),
                ["size"] = new FileInfo(file).Length
            });
        }

        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(files.ToJsonString())))[..12].ToLowerInvariant();
        return new JsonObject { ["version"] = version, ["files"] = files };
    }

    // data/launcher/update.json names the published version and its installer; the SHA-256 is the served file's.
    private JsonObject UpdateManifest()
    {
        var published = JsonNode.Parse(File.ReadAllText(Path.Combine(DataDirectory, "launcher", "update.json")))!;
        var installer = (string)published["installer"]!;
        return new JsonObject
        {
            ["version"] = (string?)published["version"],
            ["url"] = "files/" + Uri.EscapeDataString(installer),
            ["sha256"] = Sha256(Path.Combine(DataDirectory, "launcher", installer))
        };
    }

    private static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string Inside(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar) ? full : root;
    }

    private static (int, string, byte[]) FileAnswer(string path) =>
        File.Exists(path)
            ? (200, path.EndsWith(".png") ? "image/png" : path.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(path))
            : Json(404, new JsonObject { ["message"] = "Not found" });

    private static (int, string, byte[]) Refusal(string reason, string message) =>
        Json(422, new JsonObject { ["status"] = "error", ["reason"] = reason, ["message"] = message });

    private static (int, string, byte[]) Json(int status, JsonNode content) =>
        (status, "application/json", Encoding.UTF8.GetBytes(content.ToJsonString()));
}
