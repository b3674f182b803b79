using System.Runtime.InteropServices;

namespace CalraVan;

/// <summary>Appels Win32 de la fenêtre.</summary>
internal static class Win
{
    /// <summary>HWND_TOPMOST and HWND_NOTOPMOST.</summary>
    public static readonly nint TopMost = -1, NoTopMost = -2;

    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1, EsDisplayRequired = 0x2;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>On keeps the display and the system awake; off gives them back.</summary>
    public static void KeepAwake(bool on)
    {
        SetThreadExecutionState(on ? EsContinuous | EsDisplayRequired | EsSystemRequired : EsContinuous);
    }
}
