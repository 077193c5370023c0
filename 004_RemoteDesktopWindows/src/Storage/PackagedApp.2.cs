using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesktop.Windows.Storage;

public static class PackagedApp
{
    const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    static bool DetectPackaged()
    {
        try
        {
            var length = 0;
            // A packaged process gets a buffer-size error instead, because the length is zero and
            // the buffer null. Any code other than 15700 therefore means packaged.
            return GetCurrentPackageFullName(ref length, null) is not AppModelErrorNoPackage;
        }
        catch (Exception)
        {
            // If the call itself fails, the process counts as unpackaged.
            return false;
        }
    }

    /// Bir kez ölçülür ve önbelleklenir.
    public static bool IsPackaged { get; } = DetectPackaged();
}
