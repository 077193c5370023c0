using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>The least of STUN (RFC 5389) a peer needs to learn its public address: a binding
/// request, and the (XOR-)MAPPED-ADDRESS of a success response (IPv4).</summary>
internal static class StunBinding
{
    private const uint Cookie = 0x2112A442;

    public static byte[] Request()
    {
        var m = new byte[20];
        m[1] = 0x01; // Binding request, no attributes.
        BinaryPrimitives.WriteUInt32BigEndian(m.AsSpan(4), Cookie);
        RandomNumberGenerator.Fill(m.AsSpan(8, 12));
        return m;
    }

    /// <summary>The mapped address of a binding success response; null for anything else.</summary>
    public static IPEndPoint? MappedAddress(ReadOnlySpan<byte> m)
    {
        if (m.Length < 20 || m[0] != 0x01 || m[1] != 0x01 || BinaryPrimitives.ReadUInt32BigEndian(m[4..]) != Cookie)
            return null;
        for (var i = 20; i + 4 <= m.Length;)
        {
            int type = BinaryPrimitives.ReadUInt16BigEndian(m[i..]), length = BinaryPrimitives.ReadUInt16BigEndian(m[(i + 2)..]);
            var value = m.Slice(i + 4, Math.Min(length, m.Length - i - 4));
            // 0x0020 XOR-MAPPED-ADDRESS, 0x0001 MAPPED-ADDRESS; family 0x01 is IPv4.
            if (type is 0x0020 or 0x0001 && value.Length >= 8 && value[1] == 0x01)
            {
                var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
                var address = BinaryPrimitives.ReadUInt32BigEndian(value[4..]);
                if (type == 0x0020) { port ^= (ushort)(Cookie >> 16); address ^= Cookie; }
                var bytes = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, address);
                return new IPEndPoint(new IPAddress(bytes), port);
            }
            i += 4 + (length + 3) / 4 * 4;
        }
        return null;
    }
}
