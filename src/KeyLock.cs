using System.Runtime.InteropServices;

namespace CalraVan;

/// <summary>
/// Verrou clavier du mode borne : un crochet clavier bas niveau avale les touches qui font
/// sortir de la borne (Windows, Alt+Tab, Alt+Échap, Ctrl+Échap, Ctrl+Maj+Échap, Alt+F4).
/// </summary>
internal static class KeyLock
{
    private const int WhKeyboardLl = 13;
    private const int VkTab = 0x09, VkEscape = 0x1B, VkControl = 0x11, VkF4 = 0x73, VkLeftWin = 0x5B, VkRightWin = 0x5C;
    private const int LlkhfAltDown = 0x20;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    // Kept in a static field so the delegate the hook calls is never collected.
    private static readonly HookProc Proc = Filter;
    private static nint hook;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? name);

    public static void Enable()
    {
        if (hook != 0)
        {
            return;
        }

        hook = SetWindowsHookEx(WhKeyboardLl, Proc, GetModuleHandle(null), 0);
    }

    public static void Disable()
    {
        if (hook == 0)
        {
            return;
        }

        UnhookWindowsHookEx(hook);
        hook = 0;
    }

    private static nint Filter(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            // KBDLLHOOKSTRUCT: vkCode at offset 0, flags at offset 8.
            var key = Marshal.ReadInt32(lParam);
            var alt = (Marshal.ReadInt32(lParam, 8) & LlkhfAltDown) != 0;
            var control = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
            // Ctrl+Esc also covers Ctrl+Shift+Esc.
            if (key is VkLeftWin or VkRightWin
                || (alt && key is VkTab or VkEscape or VkF4)
                || (control && key == VkEscape))
            {
                return 1;
            }
        }

        return CallNextHookEx(hook, code, wParam, lParam);
    }
}
