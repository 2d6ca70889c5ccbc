using System.Runtime.InteropServices;
using System.Text;

namespace FMKCBridge;

/// <summary>
/// Bringing the setup page's browser window to the front.
/// </summary>
public static class BrowserWindow
{
    /// <summary>
    /// The browser tab's title must contain this exact text, case included, for its window to be
    /// found.
    /// </summary>
    private const string Marker = "(FM27 linked)"; // looked for in the browser window's caption
    private delegate bool EnumWindowsProc(nint window, nint param);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint param);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);

    private const int SW_RESTORE = 9;

    /// <summary>Brings the window whose title holds the marker to the front. False when there is no such window.</summary>
    public static bool Focus()
    {
        var found = IntPtr.Zero;
        EnumWindows((window, _) =>
        {
            // Hidden and untitled windows are passed over.
            if (!IsWindowVisible(window)) return true;
            var length = GetWindowTextLength(window);
            if (length == 0) return true;
            // One extra character of room for the terminating null that GetWindowText writes.
            var title = new StringBuilder(length + 1);
            GetWindowText(window, title, title.Capacity);
            if (!title.ToString().Contains(Marker, StringComparison.Ordinal)) return true;
            found = window;
            // Returning false ends EnumWindows at the first match, so the first window found in
            // enumeration order wins.
            return false;
        }, IntPtr.Zero);
        if (found == IntPtr.Zero) return false;
        // A minimised window is restored first so that bringing it forward also shows it.
        if (IsIconic(found)) ShowWindow(found, SW_RESTORE);
        // Windows can refuse a foreground change, in which case this returns false even though the
        // window was found.
        return SetForegroundWindow(found);
    }
}
