using System;
using System.Runtime.InteropServices;
using static MeetGuard.Services.NativeMethods;

namespace MeetGuard.Services;

/// <summary>
/// Hook di tastiera a basso livello: durante il lockdown blocca i tasti Windows e le combinazioni
/// di sistema (Alt+Tab, Alt+Esc, Alt+F4, Ctrl+Esc, Ctrl+Shift+Esc) e segnala ogni pressione.
/// </summary>
internal sealed class KeyboardHookService : IDisposable
{
    private const int VK_TAB = 0x09, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_ESCAPE = 0x1B;
    private const int VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_F4 = 0x73;

    private readonly LowLevelKeyboardProc _proc; // tenuto vivo finché il hook è installato
    private IntPtr _hook = IntPtr.Zero;

    public event Action<string>? OnKeyBlocked;

    public KeyboardHookService() => _proc = HookCallback;

    public void Activate()
    {
        if (_hook != IntPtr.Zero) return;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, Marshal.GetHINSTANCE(typeof(KeyboardHookService).Module), 0);
    }

    public void Deactivate()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            string? blocked = BlockedKeyName((int)info.vkCode,
                (info.flags & LLKHF_ALTDOWN) != 0, IsDown(VK_CONTROL), IsDown(VK_SHIFT));
            if (blocked != null)
            {
                int msg = wParam.ToInt32();
                if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN) OnKeyBlocked?.Invoke(blocked);
                return (IntPtr)1;
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>Il nome leggibile della combinazione da bloccare, o null se il tasto passa.</summary>
    internal static string? BlockedKeyName(int vk, bool alt, bool ctrl, bool shift) => vk switch
    {
        VK_LWIN or VK_RWIN => "Win",
        VK_TAB when alt => "Alt+Tab",
        VK_ESCAPE when alt => "Alt+Esc",
        VK_F4 when alt => "Alt+F4",
        VK_ESCAPE when ctrl && shift => "Ctrl+Shift+Esc",
        VK_ESCAPE when ctrl => "Ctrl+Esc",
        _ => null,
    };

    public void Dispose() => Deactivate();
}
