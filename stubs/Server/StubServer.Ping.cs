// Stand-in for the ObroRen Minecraft server's status answer (the Server List Ping protocol): it reads
// the handshake and the status request, and answers the players online and the maximum from data/server.json.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ObroRen.Stubs;

public sealed partial class StubServer
{
    private TcpListener? _ping;

    private void StartPing()
    {
        _ping = new TcpListener(IPAddress.Loopback, pingPort);
        _ping.Start();
        _ = AcceptAsync(_ping.Server, async stream =>
        {
            try { await AnswerPingAsync(stream); }
            catch (EndOfStreamException) { /* no ping after the status */ }
            catch (Exception exception) { Console.WriteLine($"status ping: {exception.Message}"); }
        });
    }

    private void StopPing() => _ping?.Stop();

    private async Task AnswerPingAsync(NetworkStream stream)
    {
        // Both packets are read but never checked, so a handshake asking for login still gets a
        // status answer, where a Minecraft server would enter the login phase.
        await ReadPacketAsync(stream); // handshake
        await ReadPacketAsync(stream); // status request
        var server = JsonNode.Parse(File.ReadAllText(Path.Combine(DataDirectory, "server.json")))!;
        var status = new JsonObject
        {
            ["version"] = new JsonObject { ["name"] = "1.20.1", ["protocol"] = 763 },
            ["players"] = new JsonObject { ["max"] = (int)server["max"]!, ["online"] = (int)server["online"]! },
            ["description"] = new JsonObject { ["text"] = (string?)server["motd"] ?? "ObroRen" }
        };
        Console.WriteLine($"status ping: {status["players"]!.ToJsonString()}");
        var json = Encoding.UTF8.GetBytes(status.ToJsonString());
        var packet = new List<byte> { 0x00 };
        packet.AddRange(VarInt(json.Length));
        packet.AddRange(json);
        await stream.WriteAsync(VarInt(packet.Count).Concat(packet).ToArray());

        var ping = await ReadPacketAsync(stream); // ping (id 1 and a number), answered as it came
        await stream.WriteAsync(VarInt(ping.Length).Concat(ping).ToArray());
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream)
    {
        var packet = new byte[await ReadVarIntAsync(stream)];
        await stream.ReadExactlyAsync(packet);
        return packet;
    }

    private static async Task<int> ReadVarIntAsync(NetworkStream stream)
    {
        var value = 0;
        var single = new byte[1];
        for (var shift = 0; shift < 35; shift += 7)
        {
            await stream.ReadExactlyAsync(single);
            value |= (single[0] & 0x7F) << shift;
            if ((single[0] & 0x80) == 0)
                return value;
        }
        throw new InvalidDataException("VarInt too long");
    }

    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        var remaining = (uint)value;
        do
        {
            var current = (byte)(remaining & 0x7F);
            remaining >>= 7;
            bytes.Add(remaining != 0 ? (byte)(current | 0x80) : current);
        } while (remaining != 0);
        return bytes.ToArray();
    }
}
