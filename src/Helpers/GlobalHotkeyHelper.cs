using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// System-wide hotkeys registered on a window's handle (RegisterHotKey). HotkeyPressed carries
    /// the id given to Register.
    /// </summary>
    public class GlobalHotkeyHelper : IDisposable
    {
        /// <summary>
        /// Windows posts this message to the registered window when a hotkey is pressed, with the
        /// registration id in wParam.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// With this flag, holding the combination down raises one press instead of a stream of
        /// auto-repeats.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly IntPtr _handle;
        private readonly HwndSource? _source;
        private readonly HashSet<int> _registered = new HashSet<int>();

        public event EventHandler<int>? HotkeyPressed;

        public GlobalHotkeyHelper(Window window)
        {
            // EnsureHandle creates the window handle even if the window has not been shown yet, so
            // hotkeys can be registered before it appears.
            _handle = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(_handle);
            // Presses reach HotkeyPressed only through this hook; without it WM_HOTKEY is never
            // seen.
            _source?.AddHook(WndProc);
        }

        /// <summary>
        /// WPF's ModifierKeys values (Alt 1, Control 2, Shift 4, Windows 8) are the MOD_* flags.
        /// Returns false when another program already holds the combination.
        /// </summary>
        public bool Register(int id, Key key, ModifierKeys modifiers)
        {
            if (key == Key.None) return false;
            uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            bool ok = RegisterHotKey(_handle, id, (uint)modifiers | MOD_NOREPEAT, vk);
            // Only ids that really registered are tracked, so Unregister and Dispose release
            // nothing this helper does not hold.
            if (ok) _registered.Add(id);
            return ok;
        }

        public void Unregister(int id)
        {
            // An id that was never registered, or was already removed, is ignored.
            if (_registered.Remove(id))
            {
                UnregisterHotKey(_handle, id);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                HotkeyPressed?.Invoke(this, wParam.ToInt32());
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            foreach (var id in _registered)
            {
                UnregisterHotKey(_handle, id);
            }
            // After Clear, a second Dispose unregisters nothing.
            _registered.Clear();
            _source?.RemoveHook(WndProc);
        }
    }
}
