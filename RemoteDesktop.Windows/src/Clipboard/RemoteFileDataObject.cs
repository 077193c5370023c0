/*
 * Presents a fixed list of remote files to an OLE consumer as a read-only data object. A
 * descriptor request builds the group descriptor from the file list and returns it in newly
 * allocated HGLOBAL memory. A contents request with a file index opens a buffer through the
 * supplied callback, wraps it in a RemoteFileStream and returns it as an IStream. Every stream
 * handed out is recorded so that Dispose can dispose them together. Setting data, advise
 * connections and GetDataHere are rejected, and format enumeration answers only the get direction.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RemoteDesktop.Windows.Clipboard;

/// <summary>
/// Uzak dosyalari sunan OLE veri nesnesi. Hedef once dosya tanimlayicisini
/// (FileGroupDescriptorW) HGLOBAL olarak ister, ardindan her dosya icin
/// FileContents'i ISTREAM olarak ceker.
/// </summary>
public sealed class RemoteFileDataObject : IDataObject, System.IDisposable
{
    public const int DV_E_FORMATETC = unchecked((int)0x80040064);
    public const int DV_E_TYMED = unchecked((int)0x80040069);
    public const int DV_E_LINDEX = unchecked((int)0x80040068);
    public const int OLE_S_USEREG = 262144;

    private const int E_NOTIMPL = unchecked((int)0x80004001);
    private const int S_OK = 0;
    private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string lpszFormat);

    /// <summary>
    /// Both formats are registered when the class is initialized. RegisterClipboardFormat returns a
    /// uint, which is cast to short to match FORMATETC.cfFormat, and the requested formats are
    /// compared in that same short form.
    /// </summary>
    public static readonly short FileDescriptorFormat =
        (short)RegisterClipboardFormat("FileGroupDescriptorW");
    public static readonly short FileContentsFormat =
        (short)RegisterClipboardFormat("FileContents");

    private readonly IReadOnlyList<ClipboardFileInfo> _files;
    private readonly System.Func<int, RemoteFileBuffer> _openContent;
    /// <summary>
    /// Holds the streams returned by GetData. GetData and Dispose both lock on the list itself
    /// while they use it.
    /// </summary>
    private readonly List<RemoteFileStream> _opened = new List<RemoteFileStream>();
    private bool _disposed;

    public RemoteFileDataObject(IReadOnlyList<ClipboardFileInfo> files,
                                System.Func<int, RemoteFileBuffer> openContent)
    {
        _files = files;
        _openContent = openContent;
    }

    public int QueryGetData(ref FORMATETC format)
    {
        // Checks the same format, medium and index conditions as GetData but allocates nothing.
        // The descriptor format does not look at lindex.
        if (format.cfFormat == FileDescriptorFormat)
        {
            return (format.tymed & TYMED.TYMED_HGLOBAL) == 0 ? DV_E_TYMED : S_OK;
        }
        if (format.cfFormat == FileContentsFormat)
        {
            if ((format.tymed & TYMED.TYMED_ISTREAM) == 0) return DV_E_TYMED;
            // For contents, lindex must be a valid position in _files. With three files, 0 to 2
            // give S_OK and 3 or -1 give DV_E_LINDEX.
            return format.lindex < 0 || format.lindex >= _files.Count ? DV_E_LINDEX : S_OK;
        }
        return DV_E_FORMATETC;
    }

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        medium = new STGMEDIUM();

        if (format.cfFormat == FileDescriptorFormat)
        {
            if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0)
            {
                throw new COMException("HGLOBAL bekleniyordu", DV_E_TYMED);
            }
            medium.tymed = TYMED.TYMED_HGLOBAL;
            // Every call allocates a fresh block. Because pUnkForRelease is null, the receiver
            // owns the memory and frees it when it releases the medium.
            medium.unionmember = AllocateDescriptor();
            medium.pUnkForRelease = null;
            return;
        }

        if (format.cfFormat == FileContentsFormat)
        {
            if ((format.tymed & TYMED.TYMED_ISTREAM) == 0)
            {
                throw new COMException("ISTREAM bekleniyordu", DV_E_TYMED);
            }
            if (format.lindex < 0 || format.lindex >= _files.Count)
            {
                throw new COMException("gecersiz dosya indeksi", DV_E_LINDEX);
            }

            // Each call invokes the callback again, so two requests for the same index get two
            // separate streams.
            var stream = new RemoteFileStream(_openContent(format.lindex));
            lock (_opened)
            {
                _opened.Add(stream);
            }

            medium.tymed = TYMED.TYMED_ISTREAM;
            // Returns a COM IStream pointer that holds a reference. The receiver releases it when
            // it is done with the medium.
            medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
            medium.pUnkForRelease = null;
            return;
        }

        throw new COMException("bilinmeyen bicim", DV_E_FORMATETC);
    }

    private nint AllocateDescriptor()
    {
        byte[] bytes = FileGroupDescriptor.Build(_files);
        // The unmanaged block is exactly the descriptor's length, and the bytes are copied into it
        // before the pointer is returned.
        nint memory = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        return memory;
    }

    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET)
        {
            throw new COMException("yalniz okuma yonu", E_NOTIMPL);
        }
        // Both listed entries use lindex -1. A later contents request must still name a concrete
        // file index, which GetData checks.
        return new FormatEnumerator(new[]
        {
            Describe(FileDescriptorFormat, TYMED.TYMED_HGLOBAL, -1),
            Describe(FileContentsFormat, TYMED.TYMED_ISTREAM, -1),
        });
    }

    private static FORMATETC Describe(short format, TYMED tymed, int lindex)
    {
        return new FORMATETC
        {
            cfFormat = format,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = lindex,
            ptd = System.IntPtr.Zero,
            tymed = tymed,
        };
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
    {
        throw new COMException("desteklenmiyor", E_NOTIMPL);
    }

    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        formatOut = formatIn;
        // Returns the input format unchanged, together with the OLE_S_USEREG success code.
        return OLE_S_USEREG;
    }

    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
    {
        throw new COMException("salt okunur", E_NOTIMPL);
    }

    /// <summary>
    /// Advise requests get an error HRESULT back, whereas DUnadvise throws.
    /// </summary>
    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        connection = 0;
        return OLE_E_ADVISENOTSUPPORTED;
    }

    public void DUnadvise(int connection) => throw new COMException("desteklenmiyor", OLE_E_ADVISENOTSUPPORTED);

    public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
    {
        enumAdvise = null;
        return OLE_E_ADVISENOTSUPPORTED;
    }

    public void Dispose()
    {
        // A second call does nothing. Disposing each stream also disposes its buffer.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        lock (_opened)
        {
            foreach (RemoteFileStream stream in _opened)
            {
                stream.Dispose();
            }
            _opened.Clear();
        }
    }

    /// <summary>
    /// A cursor over a fixed format array. Clone shares the same array and starts the copy at the
    /// current position.
    /// </summary>
    private sealed class FormatEnumerator : IEnumFORMATETC
    {
        private readonly FORMATETC[] _formats;
        private int _index;

        public FormatEnumerator(FORMATETC[] formats, int index = 0)
        {
            _formats = formats;
            _index = index;
        }

        public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
        {
            int produced = 0;
            while (produced < celt && _index < _formats.Length)
            {
                rgelt[produced++] = _formats[_index++];
            }
            if (pceltFetched != null && pceltFetched.Length > 0)
            {
                pceltFetched[0] = produced;
            }
            // Returns 1 (S_FALSE) when fewer than celt entries were copied. For example, at index
            // 1 of 2, Next(2) copies one entry, reports 1 and returns 1.
            return produced == celt ? S_OK : 1;
        }

        public int Skip(int celt)
        {
            _index = System.Math.Min(_index + celt, _formats.Length);
            // The cursor is clamped to the array length. For example, from index 0, Skip(5) leaves
            // the index at 2 and returns 1.
            return _index >= _formats.Length ? 1 : S_OK;
        }

        public int Reset()
        {
            _index = 0;
            return S_OK;
        }

        public void Clone(out IEnumFORMATETC newEnum)
        {
            newEnum = new FormatEnumerator(_formats, _index);
        }
    }
}
