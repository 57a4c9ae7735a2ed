/*
 * Splits the configured server address into host and port once. Each status query then opens a new
 * TCP connection, sends a handshake and a status request as length-prefixed packets, and reads
 * back the JSON status, of which only the online and maximum player counts are kept. The VarInt
 * helpers encode and decode the protocol's variable-length integers.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ValviRo.Launcher.Configuration;

namespace ValviRo.Launcher.Services;

// Asks the Minecraft server for its status with the Server List Ping: handshake, status request, JSON answer.
public sealed class MinecraftServerStatusService
{
    private const int ProtocolVersion = 763; // Minecraft 1.20.1
    private readonly string _host;
    private readonly int _port = 25565;

    public MinecraftServerStatusService(LauncherConfig config)
    {
        var address = config.Services.MinecraftServer;
        // The port follows the last colon, so host:25566 gives port 25566, and an address with no
        // colon keeps 25565.
        var separator = address.LastIndexOf(':');
        _host = separator < 0 ? address : address[..separator];
        if (separator >= 0)
            _port = int.Parse(address[(separator + 1)..]);
    }

    public async Task<ServerStatus?> GetStatusAsync(CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(_host, _port, cancellationToken);
        var stream = client.GetStream();

        var handshake = new List<byte>();
        WriteVarInt(handshake, 0x00);
        WriteVarInt(handshake, ProtocolVersion);
        var host = Encoding.UTF8.GetBytes(_host);
        WriteVarInt(handshake, host.Length);
        handshake.AddRange(host);
        // The port goes big-endian in two bytes: 25565 (0x63DD) becomes 0x63 then 0xDD.
        handshake.Add((byte)(_port >> 8));
        handshake.Add((byte)_port);
        WriteVarInt(handshake, 1);

        var request = new List<byte>();
        // Each packet is its VarInt length followed by its body; the status request is the
        // one-byte body 0x00, hence 1 then 0x00.
        WriteVarInt(request, handshake.Count);
        request.AddRange(handshake);
        request.AddRange([1, 0x00]);
        await stream.WriteAsync(request.ToArray(), cancellationToken);

        // The outer packet length is read and ignored; the packet id must be 0, and a VarInt then
        // gives the JSON byte count.
        await ReadVarIntAsync(stream, cancellationToken);
        if (await ReadVarIntAsync(stream, cancellationToken) != 0x00)
            throw new InvalidDataException("Réponse de statut inattendue.");
        var json = new byte[await ReadVarIntAsync(stream, cancellationToken)];
        await stream.ReadExactlyAsync(json, cancellationToken);
        return ParseStatus(Encoding.UTF8.GetString(json));
    }

    public static ServerStatus? ParseStatus(string json)
    {
        using var document = JsonDocument.Parse(json);
        // A status without players gives null; players lacking online or max throws.
        return document.RootElement.TryGetProperty("players", out var players)
            ? new ServerStatus(players.GetProperty("online").GetInt32(), players.GetProperty("max").GetInt32())
            : null;
    }

    private static void WriteVarInt(List<byte> buffer, int value)
    {
        // The value is taken as unsigned, so a negative number ends after five bytes; each byte
        // holds 7 bits, low first, with 0x80 set while more follow, so 300 gives 0xAC 0x02.
        var remaining = (uint)value;
        do
        {
            var current = (byte)(remaining & 0x7F);
            remaining >>= 7;
            buffer.Add(remaining != 0 ? (byte)(current | 0x80) : current);
        } while (remaining != 0);
    }

    private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken cancellationToken)
    {
        var value = 0;
        var single = new byte[1];
        for (var shift = 0; shift < 35; shift += 7)
        {
            await stream.ReadExactlyAsync(single, cancellationToken);
            value |= (single[0] & 0x7F) << shift;
            if ((single[0] & 0x80) == 0)
                return value;
        }

        throw new InvalidDataException("VarInt trop long.");
    }
}

public sealed record ServerStatus(int OnlinePlayers, int MaxPlayers);
