/*
 * Obtains a WASAPI audio client that captures loopback audio while leaving out one process and its
 * child processes. ActivateExcludingTreeAsync writes the process id and mode into unmanaged
 * memory, wraps that memory in a blob PROPVARIANT, and starts activation with a Handler. The
 * Handler's completion source carries back either the activated interface or the failing HRESULT.
 * The method races that result against a five-second delay and the caller's token. On timeout or
 * cancellation the native memory stays allocated, since activation may still be reading it.
 */
using NAudio.CoreAudioApi;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Audio;

// Süreç ağacı hariç tutulan loopback yakalama için AudioClient etkinleştirir.
internal static partial class ProcessLoopbackActivator
{
    private const string VirtualDevice = "VAD\\Process_Loopback";
    private static readonly Guid IidAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    private const ushort VT_BLOB = 0x0041;
    private const int ActivationTypeProcessLoopback = 1;
    private const int ModeExcludeTargetProcessTree = 1;

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig]
        int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>
    /// PreserveSig = false makes a failing HRESULT from starting activation throw here; failures
    /// found later arrive through the handler instead.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    public static async Task<AudioClient> ActivateExcludingTreeAsync(int processId, CancellationToken token)
    {
        var activationParams = new ActivationParams
        {
            ActivationType = ActivationTypeProcessLoopback,
            TargetProcessId = (uint)processId,
            ProcessLoopbackMode = ModeExcludeTargetProcessTree,
        };

        nint paramsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        bool keepMemory = false;
        nint pvPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
        try
        {
            Marshal.StructureToPtr(activationParams, paramsPtr, false);
            // Blob variant whose cbSize is the 12-byte parameter struct (three 32-bit fields) and
            // whose data pointer is paramsPtr.
            Marshal.StructureToPtr(new PropVariantBlob
            {
                vt = VT_BLOB,
                cbSize = (uint)Marshal.SizeOf<ActivationParams>(),
                pBlobData = paramsPtr,
            }, pvPtr, false);

            var handler = new Handler();
            ActivateAudioInterfaceAsync(VirtualDevice, IidAudioClient, pvPtr, handler, out var op);
            GC.KeepAlive(op);

            Task winner;
            try
            {
                // A finished handler task means success or a stored error. The delay finishing,
                // either after 5000 ms or as cancelled by the token, leads to the abandon path
                // below.
                winner = await Task.WhenAny(handler.Done.Task, Task.Delay(5000, token)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A null winner never equals the handler task, so it also takes the abandon path.
                winner = null!;
            }
            if (winner != handler.Done.Task)
            {
                // Etkinleştirme hâlâ sürebilir: bellek serbest bırakılmaz, geç gelen sonuç bırakılır.
                keepMemory = true;
                // If activation succeeds later, the interface it returns is released here; a late
                // failure is ignored.
                handler.Done.Task.ContinueWith(
                    t =>
                    {
                        if (t.Status == TaskStatus.RanToCompletion)
                        {
                            try { Marshal.ReleaseComObject(t.Result); } catch (Exception) { /* best-effort */ }
                        }
                    },
                    TaskScheduler.Default);
                // A cancelled token is reported as cancellation rather than as a timeout.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("process loopback etkinleştirmesi zaman aşımı");
            }

            // Awaiting the finished task rethrows any exception the handler stored for a failing
            // HRESULT.
            var unk = await handler.Done.Task.ConfigureAwait(false);

            return new AudioClient((NAudio.CoreAudioApi.Interfaces.IAudioClient)unk);
        }
        finally
        {
            if (!keepMemory)
            {
                Marshal.FreeHGlobal(pvPtr);
                Marshal.FreeHGlobal(paramsPtr);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>
    /// Matches the PROPVARIANT blob layout: the type tag and reserved words take 8 bytes, then
    /// cbSize, then the pointer, which is aligned to offset 16 in a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariantBlob
    {
        public ushort vt;
        public ushort reserved1;
        public ushort reserved2;
        public ushort reserved3;
        public uint cbSize;
        public nint pBlobData;
    }

    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Handler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Continuations run asynchronously so the awaiting code never runs inline inside the COM
        /// callback.
        /// </summary>
        public readonly TaskCompletionSource<object> Done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            try
            {
                // The call's own HRESULT is checked before the activation status. The TrySet calls
                // keep only the first outcome, and the method always returns 0.
                int hr = op.GetActivateResult(out int status, out object activated);
                if (hr < 0) Done.TrySetException(Marshal.GetExceptionForHR(hr)!);
                else if (status < 0) Done.TrySetException(Marshal.GetExceptionForHR(status)!);
                else Done.TrySetResult(activated);
            }
            catch (Exception e)
            {
                Done.TrySetException(e);
            }
            return 0;
        }
    }
}
