/*
 * Win32 user32 imports that find a window by class or title, search its child windows, and read a
 * window's screen rectangle into RECT.
 */
using System;
using System.Runtime.InteropServices;

namespace Velvotro {
  /// <summary>
  /// Sequential layout matches the native RECT, so GetWindowRect can fill it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct RECT {
    public int left;
    public int top;
    public int right;
    public int bottom;
  }

  internal static class NativeMethods {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, IntPtr lpszWindow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
  }
}
