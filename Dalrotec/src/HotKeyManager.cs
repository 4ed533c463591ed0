using System.Runtime.InteropServices;
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>
/// Global hold-or-tap shortcuts via a low-level keyboard hook.
///
/// Why raw keyboard events instead of RegisterHotKey: the app's modes are *momentary* — hold to
/// talk, let go to translate. RegisterHotKey doesn't deliver key-up, and gives up quietly when another app
/// owns the combination. The hook sees every key, detects the press *and* the release of exactly the
/// configured combination, and swallows the key so "Ctrl+\" doesn't also do whatever the focused app does
/// with that combination.
///
/// Safety rules, because a keyboard hook can only hurt if it wedges:
///   • the callback passes every nCode &lt; 0 straight through;
///   • it returns immediately (press/release detection only — the work is posted to the UI thread);
///   • it remembers which press was matched so exactly one release follows, and lets modifier key-ups
///     through (otherwise the focused app's Ctrl is left stuck down).
/// </summary>
internal sealed class HotKeyManager : IDisposable
{
    /// A configured combination was just pressed, in the given mode.
    public event Action<OutputMode>? Pressed;
    /// The hold just ended (a configured combination was released) — time to translate.
    public event Action? Released;

    /// Esc, swallowed while a dictation is in flight.
    public event Action? EscapePressed;
    /// True while a dictation is recording or translating — gates the Esc stealing.
    public Func<bool> IsDictationActive { get; set; } = () => false;

    public bool Suspended { get; set; }

    /// <summary>
    /// The delegate is kept in a field so the garbage collector can't collect it while native code
    /// still calls it.
    /// </summary>
    Native.LowLevelKeyboardProc? _proc;
    IntPtr _hook;
    /// <summary>
    /// Non-null between a matched press and its release; this is what makes exactly one Released
    /// follow each Pressed.
    /// </summary>
    OutputMode? _active;

    Shortcut _translate = Shortcut.DefaultTranslate();
    Shortcut _enhance = Shortcut.DefaultEnhance();

    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _proc = Callback;
        _hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero) WindowsIntegration.Log("Keyboard hook failed: " + Marshal.GetLastWin32Error());
    }

    /// Called on the UI thread when either shortcut changes.
    public void Update(Shortcut translate, Shortcut enhance)
    {
        _translate = translate;
        _enhance = enhance;
        // Clearing the active match means a hold that is still going when shortcuts change never
        // gets its Released.
        _active = null;
    }

    IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Suspended passes every key through, so shortcuts can be typed without triggering a
        // dictation.
        if (nCode < 0 || Suspended) return Native.CallNextHookEx(_hook, nCode, wParam, lParam);

        var data = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);

        // Ignore our own synthesized keystrokes (injected and tagged as ours): they'd otherwise look like
        // "Ctrl was pressed" and loop.
        if ((data.flags & Native.LLKHF_INJECTED) != 0 && (long)data.dwExtraInfo.ToUInt64() == Native.OwnInputTag.ToInt64())
            return Native.CallNextHookEx(_hook, nCode, wParam, lParam);

        var msg = wParam.ToInt64();
        var isDown = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
        var isUp = msg == Native.WM_KEYUP || msg == Native.WM_SYSKEYUP;
        var vk = (int)data.vkCode;

        if (_active is { } mode)
        {
            var shortcut = mode == OutputMode.Enhance ? _enhance : _translate;

            if (isDown && vk == Native.VK_ESCAPE)
            {
                _active = null;
                Dispatch(() => EscapePressed?.Invoke());
                // Clearing _active here means the later key-ups pass through and don't send a
                // Released on top of the cancel.
                return (IntPtr)1;
            }
            // Auto-repeat of the trigger key is swallowed so the focused app doesn't receive
            // repeated characters while the key is held.
            if (isDown && vk == shortcut.Key) return (IntPtr)1; // auto-repeat

            if (isUp && (vk == shortcut.Key || IsModifierOf(vk, shortcut)))
            {
                _active = null; // released exactly once, whichever key comes first
                Dispatch(() => Released?.Invoke());
                // Let the modifier's own up-event through so Windows and the focused app don't see a
                // stuck Ctrl; swallow only the trigger key's own up-event.
                return vk == shortcut.Key ? (IntPtr)1 : Native.CallNextHookEx(_hook, nCode, wParam, lParam);
            }
            return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        if (isDown)
        {
            // Checked before shortcut matching so Esc cancels even when a shortcut uses Esc as its
            // trigger.
            if (vk == Native.VK_ESCAPE && IsDictationActive())
            {
                Dispatch(() => EscapePressed?.Invoke());
                return (IntPtr)1;
            }
            // Enhance is checked before Translate.
            if (Matches(_enhance, vk))
            {
                _active = OutputMode.Enhance;
                Dispatch(() => Pressed?.Invoke(OutputMode.Enhance));
                return (IntPtr)1;
            }
            if (Matches(_translate, vk))
            {
                _active = OutputMode.Translate;
                Dispatch(() => Pressed?.Invoke(OutputMode.Translate));
                return (IntPtr)1;
            }
        }

        return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// A press matches when its key is the shortcut's trigger and every modifier the shortcut requires is
    /// down (and none it doesn't require — so Ctrl+Shift+\ doesn't also start a plain Ctrl+\).
    static bool Matches(Shortcut shortcut, int vk)
    {
        // A key of 0 means the shortcut is unset and never matches.
        if (vk != shortcut.Key || shortcut.Key == 0) return false;
        var ctrl = Native.IsKeyDown(Native.VK_CONTROL);
        var shift = Native.IsKeyDown(Native.VK_SHIFT);
        var alt = Native.IsKeyDown(Native.VK_MENU);
        // Either Windows key satisfies a shortcut that needs Win.
        var win = Native.IsKeyDown(Native.VK_LWIN) || Native.IsKeyDown(Native.VK_RWIN);
        return ctrl == shortcut.Ctrl && shift == shortcut.Shift && alt == shortcut.Alt && win == shortcut.Win;
    }

    /// Whether a key-up is one of the shortcut's modifier keys (left/right variants included).
    static bool IsModifierOf(int vk, Shortcut shortcut) => vk switch
    {
        Native.VK_SHIFT or Native.VK_LSHIFT or Native.VK_RSHIFT => shortcut.Shift,
        Native.VK_CONTROL or Native.VK_LCONTROL or Native.VK_RCONTROL => shortcut.Ctrl,
        Native.VK_MENU or Native.VK_LMENU or Native.VK_RMENU => shortcut.Alt,
        Native.VK_LWIN or Native.VK_RWIN => shortcut.Win,
        _ => false,
    };

    /// <summary>
    /// BeginInvoke returns at once, so the hook never waits on the UI thread; it is a no-op once no
    /// Application exists.
    /// </summary>
    static void Dispatch(Action action) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(action);

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) { Native.UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
    }
}
