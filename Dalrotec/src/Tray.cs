/*
 * Puts the app in the notification area. The tray icon's context menu shows two disabled hint
 * lines naming the current shortcuts, then items that call the open, update-check and quit actions
 * passed to the constructor. Double-clicking the icon also opens the window. Callers use
 * RefreshHints after the shortcut settings change and SetStatus to append a status to the tooltip.
 * Dispose hides the icon before releasing it.
 */
using System.Drawing;
using System.IO;
using WinApplication = System.Windows.Application;
using Forms = System.Windows.Forms;
using Dalrotec.Core;

namespace Dalrotec;

internal sealed class Tray : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _translateHint;
    private readonly Forms.ToolStripMenuItem _enhanceHint;

    public Tray(Action openWindow, Action checkUpdates, Action quit)
    {
        var menu = new Forms.ContextMenuStrip();
        // Disabled items serve as plain labels; RefreshHints fills in their text.
        _translateHint = new Forms.ToolStripMenuItem { Enabled = false };
        _enhanceHint = new Forms.ToolStripMenuItem { Enabled = false };
        menu.Items.Add(_translateHint);
        menu.Items.Add(_enhanceHint);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Open Dalrotec", null, (_, _) => openWindow());
        menu.Items.Add("Check for Updates…", null, (_, _) => checkUpdates());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quit Dalrotec", null, (_, _) => quit());

        _icon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Dalrotec",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => openWindow();

        RefreshHints();
    }

    public void RefreshHints()
    {
        _translateHint.Text = "Hold " + Settings.TranslateShortcut.Display + " and speak Persian";
        _enhanceHint.Text = "Hold " + Settings.EnhanceShortcut.Display + " to polish in Persian";
    }

    public void SetStatus(string status)
    {
        var text = string.IsNullOrEmpty(status) ? "Dalrotec" : $"Dalrotec — {status}";
        // The tooltip is cut to its first 63 characters, so a 70-character status line loses its
        // last 7.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    public void Notify(string title, string text)
    {
        // Any exception from showing the balloon is swallowed, so Notify never throws to its
        // caller.
        try
        {
            _icon.ShowBalloonTip(6000, title, text, Forms.ToolTipIcon.Info);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries the embedded application resource at 32×32 first, then the icon associated with the
    /// running executable, then the stock application icon, so the tray always gets an icon.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            var stream = WinApplication.GetResourceStream(
                new Uri("pack://application:,,,/Assets/dalrotec.ico"));
            if (stream is not null)
            {
                using var s = stream.Stream;
                using var ms = new MemoryStream();
                // The resource is copied into memory and rewound, so Icon reads from the start and
                // no longer depends on the resource stream, which is disposed when this block
                // ends.
                s.CopyTo(ms);
                ms.Position = 0;
                return new Icon(ms, new Size(32, 32));
            }
        }
        catch
        {
        }

        try
        {
            return Icon.ExtractAssociatedIcon(WindowsIntegration.ExePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
