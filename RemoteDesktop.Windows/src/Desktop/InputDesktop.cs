using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesktop.Windows.Desktop;

/// <summary>
/// Attaches a thread to whichever Windows desktop is currently active (the thread that does
/// capture + input injection must be on the *input* desktop).
/// Call Follow() periodically from the capture/input thread.
/// </summary>
public static class InputDesktop
{
  // Per-thread current assignment, so we don't re-open/attach every frame.
  [ThreadStatic] private static nint _assigned;
  /// <summary>
  /// The name is kept beside the handle so a desktop switch is found by comparing names, not
  /// handles; each OpenInputDesktop call returns a fresh handle.
  /// </summary>
  [ThreadStatic] private static string? _assignedName;

  private const uint GENERIC_ALL = 0x10000000;
  private const int UOI_NAME = 2;

  [DllImport("user32.dll", SetLastError = true)]
  private static extern nint OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool SetThreadDesktop(nint hDesktop);

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool CloseDesktop(nint hDesktop);

  [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool GetUserObjectInformation(nint hObj, int nIndex, StringBuilder pvInfo, int nLength, out int lpnLengthNeeded);

  /// <summary>Move the calling thread to the current input desktop if it differs.</summary>
  public static void Follow()
  {
    // A new handle is opened on every call. Every path below either keeps it as the thread's
    // assignment or closes it.
    var h = OpenInputDesktop(0, false, GENERIC_ALL);
    if (h == nint.Zero) return;                 // no access / transiently unavailable
    var name = DesktopName(h);

    // The comparison ignores case. The first call always attaches, because no name is recorded
    // yet.
    if (_assignedName != null && string.Equals(name, _assignedName, StringComparison.OrdinalIgnoreCase))
    {
      CloseDesktop(h);                          // already there; don't leak the handle
      return;
    }
    // The old handle is closed only after the thread has moved. If the move fails, the thread
    // stays on its current desktop and keeps that handle.
    if (SetThreadDesktop(h))
    {
      if (_assigned != nint.Zero) CloseDesktop(_assigned);
      _assigned = h;
      _assignedName = name;
    }
    else CloseDesktop(h);
  }

  private static string DesktopName(nint hDesk)
  {
    var sb = new StringBuilder(128);
    // The length is passed in bytes: 128 UTF-16 characters take 256 bytes. A failed query yields
    // an empty name.
    return GetUserObjectInformation(hDesk, UOI_NAME, sb, sb.Capacity * 2, out _) ? sb.ToString() : "";
  }
}
