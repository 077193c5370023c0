/*
 * Wraps a RemoteFileBuffer as a forward-only, read-only COM IStream. Read copies bytes from the
 * buffer into the caller's array and advances a position counter. Stat reports the buffer's total
 * size. Seek succeeds only when the computed target equals the current position, so it can report
 * the position but never move it. Write, SetSize, Clone and CopyTo throw, while Commit, Revert and
 * the region locks do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RemoteDesktop.Windows.Clipboard;

/// <summary>
/// Uzak dosyanin verisini arabellekten okuyan IStream saricisi. Yalniz ileri okuma
/// desteklenir; konumu degistiren Seek istegi reddedilir, yazma ve kopyalama yoktur.
/// </summary>
public sealed class RemoteFileStream : IStream, System.IDisposable
{
    private const int STGTY_STREAM = 2;
    private const int STREAM_SEEK_SET = 0;
    private const int STREAM_SEEK_CUR = 1;
    private const int STREAM_SEEK_END = 2;
    private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
    private const int E_NOTIMPL = unchecked((int)0x80004001);

    private readonly RemoteFileBuffer _buffer;
    private long _position;

    public RemoteFileStream(RemoteFileBuffer buffer)
    {
        _buffer = buffer;
    }

    public void Read(byte[] pv, int cb, nint pcbRead)
    {
        int count = 0;
        if (cb > 0 && pv != null)
        {
            // The span is cut to min(cb, pv.Length). The count reported back, and added to the
            // position, is whatever _buffer.Read returns.
            count = _buffer.Read(pv.AsSpan(0, System.Math.Min(cb, pv.Length)));
        }
        _position += count;
        if (pcbRead != nint.Zero)
        {
            // pcbRead is optional; when it is given, the count is written there as a 32-bit value.
            Marshal.WriteInt32(pcbRead, count);
        }
    }

    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        // grfStatFlag is ignored. Only the type and size are filled in, so no name is returned.
        pstatstg = new STATSTG
        {
            type = STGTY_STREAM,
            cbSize = _buffer.TotalSize,
        };
    }

    public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
    {
        // For example, after 100 bytes have been read, SEEK_CUR 0 or SEEK_SET 100 succeeds and
        // reports 100, while SEEK_SET 0 throws. SEEK_END 0 succeeds only once the position equals
        // TotalSize.
        long target = dwOrigin switch
        {
            STREAM_SEEK_SET => dlibMove,
            STREAM_SEEK_CUR => _position + dlibMove,
            STREAM_SEEK_END => _buffer.TotalSize + dlibMove,
            _ => throw new COMException("gecersiz origin", STG_E_INVALIDFUNCTION),
        };
        if (target != _position)
        {
            throw new COMException("uzak akis geri sarilamaz", STG_E_INVALIDFUNCTION);
        }
        if (plibNewPosition != nint.Zero)
        {
            Marshal.WriteInt64(plibNewPosition, _position);
        }
    }

    public void Clone(out IStream ppstm)
    {
        ppstm = null;
        throw new COMException("uzak akis kopyalanamaz", E_NOTIMPL);
    }

    public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten)
    {
        throw new COMException("desteklenmiyor", E_NOTIMPL);
    }

    public void Write(byte[] pv, int cb, nint pcbWritten)
    {
        throw new COMException("akis salt okunur", STG_E_INVALIDFUNCTION);
    }

    public void SetSize(long libNewSize)
    {
        throw new COMException("akis salt okunur", STG_E_INVALIDFUNCTION);
    }

    public void Commit(int grfCommitFlags)
    {
    }

    public void Revert()
    {
    }

    public void LockRegion(long libOffset, long cb, int dwLockType)
    {
    }

    public void UnlockRegion(long libOffset, long cb, int dwLockType)
    {
    }

    public void Dispose()
    {
        // Disposing the stream disposes the buffer it wraps. The owning data object calls this for
        // every stream it handed out.
        _buffer.Dispose();
    }
}
