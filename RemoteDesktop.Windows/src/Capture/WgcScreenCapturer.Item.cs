using System.Runtime.InteropServices;
using WinRT;
using WgcItem = Windows.Graphics.Capture.GraphicsCaptureItem;

namespace RemoteDesktop.Windows.Capture;

public sealed partial class WgcScreenCapturer
{
    private const string GraphicsCaptureItemClass = "Windows.Graphics.Capture.GraphicsCaptureItem";

    /// <summary>
    /// A capture item for one monitor: the GraphicsCaptureItem activation factory, viewed through
    /// its COM interop interface, creates the item from the monitor handle.
    /// </summary>
    private static WgcItem CreateItemForMonitor(nint hmonitor)
    {
        int hr = WindowsCreateString(GraphicsCaptureItemClass, GraphicsCaptureItemClass.Length, out nint classId);
        if (hr < 0)
            Marshal.ThrowExceptionForHR(hr);
        nint factory = 0;
        IGraphicsCaptureItemInterop? interop = null;
        try
        {
            var iidInterop = typeof(IGraphicsCaptureItemInterop).GUID;
            hr = RoGetActivationFactory(classId, ref iidInterop, out factory);
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);

            var iidItem = IID_IGraphicsCaptureItem;
            hr = interop.CreateForMonitor(hmonitor, ref iidItem, out nint itemPtr);
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            try
            {
                return MarshalInspectable<WgcItem>.FromAbi(itemPtr);
            }
            finally
            {
                // FromAbi takes its own reference; the one CreateForMonitor returned is ours.
                Marshal.Release(itemPtr);
            }
        }
        finally
        {
            if (interop is not null) Marshal.ReleaseComObject(interop);
            if (factory != 0) Marshal.Release(factory);
            WindowsDeleteString(classId);
        }
    }
}
