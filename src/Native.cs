using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RallaDex;

/// The few things WPF leaves to Windows itself.
public static class Native
{
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>A dark title bar to match the window; older Windows just keeps its light one.</summary>
    public static void DarkTitleBar(Window window)
    {
        try
        {
            int on = 1;
            DwmSetWindowAttribute(new WindowInteropHelper(window).EnsureHandle(), DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
        }
        catch { }
    }

    /// A web address in the browser, a folder in Explorer.
    public static void Open(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
