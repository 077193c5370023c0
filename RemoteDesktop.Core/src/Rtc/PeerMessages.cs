using System.Buffers.Binary;
using System.Text;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Rtc;

/// <summary>The kinds of message the Core transports carry.</summary>
internal enum PeerMessageKind : byte { Text = 1, Binary = 2, Frame = 3 }

/// <summary>Message bodies shared by the Core transports: a frame travels as its size and raw BGRA.</summary>
internal static class PeerMessages
{
    public static byte[] Pack(CapturedFrame frame)
    {
        var data = new byte[8 + frame.Bgra.Length];
        BinaryPrimitives.WriteInt32BigEndian(data, frame.Width);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(4), frame.Height);
        frame.Bgra.CopyTo(data, 8);
        return data;
    }

    /// <summary>Raises the handler for <paramref name="kind"/> with the received body.</summary>
    public static void Deliver(PeerMessageKind kind, byte[] data,
        Action<string>? text, Action<byte[]>? binary, Action<CapturedFrame>? frame)
    {
        switch (kind)
        {
            case PeerMessageKind.Text: text?.Invoke(Encoding.UTF8.GetString(data)); break;
            case PeerMessageKind.Binary: binary?.Invoke(data); break;
            case PeerMessageKind.Frame when data.Length >= 8:
                frame?.Invoke(new CapturedFrame(BinaryPrimitives.ReadInt32BigEndian(data),
                    BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4)), data[8..]));
                break;
        }
    }
}
