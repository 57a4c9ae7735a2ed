// Stand-in for the Discord client's IPC socket (discord-ipc-0 in XDG_RUNTIME_DIR, else TMPDIR, TMP,
// TEMP, else /temp, the folder the DiscordRichPresence client falls back to; created when missing): it answers the handshake as a ready client, answers each command, and prints each
// presence it receives.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ObroRen.Stubs;

public sealed partial class StubServer
{
    private const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;
    private Socket? _discord;
    private readonly string _discordSocketPath = Path.Combine(
        new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }.Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(directory => !string.IsNullOrEmpty(directory)) ?? "/temp",
        "discord-ipc-0");

    private void StartDiscord()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_discordSocketPath)!);
        File.Delete(_discordSocketPath);
        _discord = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _discord.Bind(new UnixDomainSocketEndPoint(_discordSocketPath));
        _discord.Listen();
        _ = AcceptAsync(_discord, async stream =>
        {
            try { await AnswerDiscordAsync(stream); }
            catch (Exception) { /* the launcher went away */ }
        });
    }

    private void StopDiscord()
    {
        _discord?.Dispose();
        File.Delete(_discordSocketPath);
    }

    private async Task AnswerDiscordAsync(NetworkStream stream)
    {
        var header = new byte[8];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
            var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
            await stream.ReadExactlyAsync(payload);
            var message = JsonNode.Parse(payload);
            var command = (string?)message?["cmd"];
            switch (opcode)
            {
                // Any client_id is accepted and the same fixed user is returned, whereas the
                // Discord client rejects an invalid application id and reports the signed-in user.
                case Handshake:
                    Console.WriteLine($"discord: handshake from application {message?["client_id"]}");
                    await SendAsync(stream, Frame, new JsonObject
                    {
                        ["cmd"] = "DISPATCH",
                        ["evt"] = "READY",
                        ["data"] = new JsonObject
                        {
                            ["v"] = 1,
                            ["config"] = new JsonObject { ["cdn_host"] = "127.0.0.1", ["api_endpoint"] = "//127.0.0.1/api", ["environment"] = "stand-in" },
                            ["user"] = new JsonObject { ["id"] = "1", ["username"] = "obroren", ["discriminator"] = "0", ["avatar"] = null }
                        }
                    });
                    break;
                case Frame when command == "SET_ACTIVITY":
                    var activity = message!["args"]?["activity"];
                    var presence = activity is null ? "(aucune)" : $"{activity["details"]} | {activity["state"]}";
                    Console.WriteLine($"discord: presence {presence}");
                    await SendAsync(stream, Frame, new JsonObject
                    {
                        ["cmd"] = "SET_ACTIVITY", ["evt"] = null, ["nonce"] = (string?)message["nonce"], ["data"] = activity?.DeepClone()
                    });
                    break;
                // Every other command gets a reply with null data, where the Discord client
                // answers commands it does not accept with an ERROR event.
                case Frame:
                    await SendAsync(stream, Frame, new JsonObject { ["cmd"] = command, ["evt"] = null, ["nonce"] = (string?)message?["nonce"], ["data"] = null });
                    break;
                case Ping:
                    await SendAsync(stream, Pong, message!);
                    break;
                case Close:
                    return;
            }
        }
    }

    private static async Task SendAsync(NetworkStream stream, int opcode, JsonNode message)
    {
        var payload = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
    }
}
