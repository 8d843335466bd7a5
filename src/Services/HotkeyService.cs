/*
 * Registers two system-wide keyboard shortcuts and forwards them to the callbacks given to
 * Initialize. Initialize stores the callbacks and creates a hidden message-only window whose hook
 * receives the hotkey messages. It then registers Ctrl+Alt+C for configure and Ctrl+Alt+Q for
 * exit, and switches to Ctrl+Shift+Alt when either cannot be registered. Dispose unregisters both
 * shortcuts and destroys the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace MivaVel.Services;

public sealed class HotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;

    /// <summary>
    /// Used as the parent window, so the HwndSource is a message-only window that is never shown.
    /// </summary>
    private const int HwndMessage = -3;
    private const int HotkeyConfigure = 1;
    private const int HotkeyExit = 2;

    private HwndSource? _source;
    private Action? _onConfigure;
    private Action? _onExit;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public void Initialize(Action onConfigure, Action onExit)
    {
        _onConfigure = onConfigure;
        _onExit = onExit;

        var parameters = new HwndSourceParameters("MivaVelHotkeys")
        {
            Width = 0,
            Height = 0,
            ParentWindow = new IntPtr(HwndMessage),
            WindowStyle = 0
        };

        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);

        RegisterHotkeys();
    }

    private void RegisterHotkeys()
    {
        if (_source is null)
        {
            return;
        }

        var hwnd = _source.Handle;
        var vkC = (uint)KeyInterop.VirtualKeyFromKey(Key.C);
        var vkQ = (uint)KeyInterop.VirtualKeyFromKey(Key.Q);

        // The second registration runs only if the first succeeded. A failure of either moves both
        // shortcuts to the Shift variant, whose results are not checked.
        if (!RegisterHotKey(hwnd, HotkeyConfigure, ModControl | ModAlt, vkC)
            || !RegisterHotKey(hwnd, HotkeyExit, ModControl | ModAlt, vkQ))
        {
            // Clears a possibly successful Ctrl+Alt+C so the pair does not end up split across two
            // modifier sets.
            UnregisterHotkeys();
            RegisterHotKey(hwnd, HotkeyConfigure, ModControl | ModShift | ModAlt, vkC);
            RegisterHotKey(hwnd, HotkeyExit, ModControl | ModShift | ModAlt, vkQ);
        }
    }

    private void UnregisterHotkeys()
    {
        if (_source is null)
        {
            return;
        }

        UnregisterHotKey(_source.Handle, HotkeyConfigure);
        UnregisterHotKey(_source.Handle, HotkeyExit);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey)
        {
            // wParam carries the id given to RegisterHotKey; other ids are left unhandled.
            var id = wParam.ToInt32();
            if (id == HotkeyConfigure)
            {
                _onConfigure?.Invoke();
                handled = true;
            }
            else if (id == HotkeyExit)
            {
                _onExit?.Invoke();
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterHotkeys();
        if (_source is not null)
        {
            _source.RemoveHook(WndProc);
            _source.Dispose();
            _source = null;
        }
    }
}
