using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>
/// Puts text on the clipboard and pastes it into the focused app with a synthesized
/// Ctrl+V via SendInput.
/// </summary>
internal static class Paster
{
    /// <summary>The clipboard is set first and stays filled even when the paste has to be
    /// skipped; the previous contents are not restored.</summary>
    public static async Task<bool> PasteAsync(string text)
    {
        if (!await CopyToClipboardAsync(text))
        {
            return false;
        }

        // The foreground window is checked after the clipboard is set, so the text stays on the
        // clipboard even when no paste is sent.
        var foreground = Native.GetForegroundWindow();
        foreach (Window w in Application.Current.Windows)
        {
            if (w.IsVisible && new WindowInteropHelper(w).Handle == foreground)
            {
                return false; // never paste into Dalrotec itself
            }
        }

        // Ctrl down, V down, V up, Ctrl up
        var inputs = new[] { Key(Native.VK_CONTROL, false), Key(0x56, false), Key(0x56, true), Key(Native.VK_CONTROL, true) };
        uint sent = Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.INPUT>());
        // SendInput returns how many events it inserted; anything short of all four counts as a
        // failed paste.
        return sent == inputs.Length;
    }

    /// <summary>
    /// Retried: another process may be holding the clipboard open.
    /// </summary>
    public static async Task<bool> CopyToClipboardAsync(string text)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (TrySetClipboard(text))
            {
                return true;
            }

            // Three attempts 80 ms apart: at most about 160 ms of waiting before giving up.
            await Task.Delay(80);
        }

        return false;
    }

    /// <summary>Non-async copy for explicit user actions (the click-to-copy hint row).</summary>
    public static bool CopyToClipboard(string text) => TrySetClipboard(text);

    private static bool TrySetClipboard(string text)
    {
        try
        {
            // copy: true asks for the data to stay on the clipboard after this process exits.
            Clipboard.SetDataObject(text, copy: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static Native.INPUT Key(int vk, bool up) => new()
    {
        type = Native.INPUT_KEYBOARD,
        U = new() { ki = new Native.KEYBDINPUT
        {
            wVk = (ushort)vk,
            wScan = (ushort)Native.MapVirtualKey((uint)vk, 0), // MAPVK_VK_TO_VSC
            dwFlags = up ? Native.KEYEVENTF_KEYUP : 0,
            dwExtraInfo = Native.OwnInputTag,
        }}
    };
}
