using System.Buffers.Binary;
using System.Text;

namespace RemoteDesktop.Core.Files;

/// <summary>A file message on the session's binary stream: [kind][op][id, int32 LE][body].</summary>
internal static class FilePacket
{
    public const int HeaderSize = 6;
    public const int ChunkSize = 64 * 1024;

    public static byte[] Build(byte kind, byte op, int id, ReadOnlySpan<byte> body = default)
    {
        var msg = new byte[HeaderSize + body.Length];
        msg[0] = kind;
        msg[1] = op;
        BinaryPrimitives.WriteInt32LittleEndian(msg.AsSpan(2), id);
        body.CopyTo(msg.AsSpan(HeaderSize));
        return msg;
    }

    public static byte[] Build(byte kind, byte op, int id, string text) => Build(kind, op, id, Encoding.UTF8.GetBytes(text));

    public static (byte Op, int Id, ReadOnlyMemory<byte> Body) Parse(byte[] msg) =>
        (msg[1], BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(2)), msg.AsMemory(HeaderSize));

    public static string Text(ReadOnlyMemory<byte> body) => Encoding.UTF8.GetString(body.Span);
}
