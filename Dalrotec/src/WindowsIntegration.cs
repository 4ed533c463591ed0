/*
 * Per-user Windows plumbing under HKCU and the roaming AppData folder. It registers the dalrotec
 * URL scheme so the URL launches this exe as its argument. It adds or removes a Run entry that
 * starts the app with --minimized at login. It also reads whether apps use the dark theme, opens
 * URLs through the shell and appends timestamped lines to a log file. Each of these methods
 * swallows exceptions, so none throws to its callers.
 */
using System.IO;
using Microsoft.Win32;

namespace Dalrotec;

/// <summary>
/// Shell integration, done from user space — launch at login, the dalrotec:// protocol, and the
/// theme are all “just another user app”.
/// </summary>
internal static class WindowsIntegration
{
    public const string ProtocolScheme = "dalrotec";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Dalrotec";

    /// <summary>
    /// Falls back to Dalrotec.exe in the app base directory when the process path is unknown.
    /// DataDir reuses the Run value name as its folder name.
    /// </summary>
    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Dalrotec.exe");

    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunValue);

    public static string AppVersion
    {
        get
        {
            var v = typeof(WindowsIntegration).Assembly.GetName().Version;
            // Gives Major.Minor.Build and drops the revision; with no assembly version it returns
            // "1.0.0".
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>HKCU\Software\Classes\dalrotec → this executable.</summary>
    public static void RegisterProtocol()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProtocolScheme);
            if (key is null)
            {
                return;
            }
            // Windows treats the key as a URL scheme through its default value and the empty "URL
            // Protocol" value. The %1 in the command receives the full URL.
            key.SetValue("", "URL:Dalrotec Protocol");
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon?.SetValue("", $"\"{ExePath}\",0");
            using var command = key.CreateSubKey(@"shell\open\command");
            command?.SetValue("", $"\"{ExePath}\" \"%1\"");
        }
        catch
        {
        }
    }

    public static void ApplyLaunchAtLogin(bool enabled)
    {
        try
        {
            // Opens the Run key for writing, and creates it when it is absent.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null)
            {
                return;
            }
            if (enabled)
            {
                key.SetValue(RunValue, $"\"{ExePath}\" --minimized");
            }
            else
            {
                key.DeleteValue(RunValue, throwOnMissingValue: false);
            }
        }
        catch
        {
        }
    }

    /// <summary>Reads the Windows app theme, used when the user keeps "system".</summary>
    public static bool SystemUsesDarkTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark only when AppsUseLightTheme exists as an integer equal to 0. A missing key or
            // value, or any other type, counts as light.
            return key?.GetValue("AppsUseLightTheme") is int lightTheme && lightTheme == 0;
        }
        catch
        {
            return false;
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute passes the URL to its default handler instead of starting it as an
            // executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // Each line is prefixed with the local time and appended to dalrotec.log inside
            // DataDir.
            File.AppendAllText(Path.Combine(DataDir, "dalrotec.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
