/*
 * Pushes the game's own window to the bottom of the Windows z-order through user32 calls, without
 * moving, resizing or activating it. SendToBack tries three ways to find the handle in turn and
 * logs a warning instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Window handling for Windows: demote the main window so it sits beneath others.
/// </summary>
public static class WindowUtil
{
    [DllImport("user32.dll")] static extern IntPtr GetActiveWindow();
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool EnumThreadWindows(uint threadId, EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    /// <summary>
    /// Cb writes this during EnumThreadWindows, and SendToBack reads it right after. Because it is
    /// shared static state, calls must not overlap.
    /// </summary>
    static IntPtr found;

    /// <summary>
    /// Returning false stops the enumeration at the thread's first visible window.
    /// </summary>
    static bool Cb(IntPtr h, IntPtr l) { if (IsWindowVisible(h)) { found = h; return false; } return true; }

    /// <summary>Push the game window to the bottom of the z-order.</summary>
    public static void SendToBack()
    {
        try
        {
            IntPtr h = IntPtr.Zero;
            try { h = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
            // MainWindowHandle may be zero or throw. The fallback scans windows owned by the
            // calling thread, then takes the active window.
            if (h == IntPtr.Zero)
            {
                found = IntPtr.Zero;
                EnumThreadWindows(GetCurrentThreadId(), Cb, IntPtr.Zero);
                h = found;
            }
            if (h == IntPtr.Zero) h = GetActiveWindow();
            if (h == IntPtr.Zero) return;
            // These flags keep size, position and activation unchanged, so the zeros passed for x,
            // y, cx and cy are ignored.
            const uint NOSIZE = 0x1, NOMOVE = 0x2, NOACTIVATE = 0x10;
            SetWindowPos(h, new IntPtr(1), 0, 0, 0, 0, NOSIZE | NOMOVE | NOACTIVATE);   // HWND_BOTTOM
        }
        catch (Exception e) { Debug.LogWarning("SendToBack failed: " + e.Message); }
    }
}
