using System.Windows.Controls;
using System.Windows.Input;
using Dalrotec.Core;

namespace Dalrotec.Views;

/// <summary>
/// Shows a shortcut; clicked, it takes the next key combination as the new one. While it waits the
/// keyboard hook is suspended, so typing the current shortcut doesn't start a dictation.
/// </summary>
internal sealed class ShortcutRecorder : Button
{
    private Shortcut _shortcut;
    private bool _waiting;

    public event Action<Shortcut>? Captured;

    public ShortcutRecorder(Shortcut shortcut)
    {
        _shortcut = shortcut;
        MinWidth = 180;
        SetResourceReference(StyleProperty, "SecondaryButton");
        Content = shortcut.Display;
    }

    /// <summary>Shows the given shortcut again and stops waiting.</summary>
    public void Set(Shortcut shortcut)
    {
        _shortcut = shortcut;
        StopWaiting();
    }

    protected override void OnClick()
    {
        base.OnClick();
        _waiting = true;
        App.Current.HotKeys.Suspended = true;
        Content = "Press a shortcut…";
        Focus();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!_waiting)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier on its own is still being held down on the way to the key itself.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }

        // Esc gives up and keeps the shortcut that was there.
        if (key == Key.Escape)
        {
            StopWaiting();
            return;
        }

        var modifiers = Keyboard.Modifiers;
        var shortcut = new Shortcut
        {
            Key = KeyInterop.VirtualKeyFromKey(key),
            Ctrl = modifiers.HasFlag(ModifierKeys.Control),
            Shift = modifiers.HasFlag(ModifierKeys.Shift),
            Alt = modifiers.HasFlag(ModifierKeys.Alt),
            Win = modifiers.HasFlag(ModifierKeys.Windows),
        };
        // The same form as Shortcut's defaults: "Ctrl + Shift + Space".
        var parts = new List<string>();
        if (shortcut.Ctrl) parts.Add("Ctrl");
        if (shortcut.Shift) parts.Add("Shift");
        if (shortcut.Alt) parts.Add("Alt");
        if (shortcut.Win) parts.Add("Win");
        parts.Add(key.ToString());
        shortcut.Display = string.Join(" + ", parts);

        StopWaiting();
        Captured?.Invoke(shortcut);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        StopWaiting();
    }

    private void StopWaiting()
    {
        if (_waiting) App.Current.HotKeys.Suspended = false;
        _waiting = false;
        Content = _shortcut.Display;
    }
}
