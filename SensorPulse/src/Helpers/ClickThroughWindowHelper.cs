/*
 * Adds extended window styles to a WPF window's native handle so it ignores mouse input, stays out
 * of the taskbar and Alt+Tab, and is not activated when clicked. Enable reads the current extended
 * style, ORs in the flags and writes the result back. It picks the 32- or 64-bit user32 entry
 * points from the process bitness.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SensorPulse.Helpers;

/// <summary>
/// Makes a window fully click-through so mouse events pass to windows underneath (true Windows desktop widget).
/// </summary>
internal static class ClickThroughWindowHelper
{
    /// <summary>
    /// Index passed to Get/SetWindowLong for the extended style word; the flags below are combined
    /// into that word.
    /// </summary>
    private const int GwlExstyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExLayered = 0x00080000;
    private const int WsExToolwindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    /// <summary>
    /// Returns quietly when the window is null or its native handle does not exist yet. It must
    /// therefore be called after the HWND is created, for example from SourceInitialized or later.
    /// Existing extended bits are kept because the new flags are ORed in.
    /// </summary>
    public static void Enable(Window window)
    {
        if (window == null)
        {
            return;
        }

        var helper = new WindowInteropHelper(window);
        var hwnd = helper.Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var ex = GetExtendedStyle(hwnd);
        ex |= WsExTransparent | WsExLayered | WsExToolwindow | WsExNoActivate;
        SetExtendedStyle(hwnd, ex);
    }

    private static int GetExtendedStyle(IntPtr hwnd)
    {
        // GetWindowLongPtr and SetWindowLongPtr are exported only by 64-bit user32, so an 8-byte
        // IntPtr selects them and 32-bit processes use the plain entry points.
        if (IntPtr.Size == 8)
        {
            return (int)GetWindowLongPtr64(hwnd, GwlExstyle).ToInt64();
        }

        return GetWindowLong32(hwnd, GwlExstyle);
    }

    private static void SetExtendedStyle(IntPtr hwnd, int style)
    {
        if (IntPtr.Size == 8)
        {
            SetWindowLongPtr64(hwnd, GwlExstyle, new IntPtr(style));
        }
        else
        {
            SetWindowLong32(hwnd, GwlExstyle, style);
        }
    }
}
