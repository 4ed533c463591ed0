/*
 * Downloads a new executable next to the running one. It checks that the file looks like a Windows
 * program and matches the update info's hash. It then swaps the file in by renaming: the current
 * exe becomes .old and the download takes the exe name. After a successful swap, it releases the
 * single-instance lock, starts the new exe with --updated and quits. CleanupOld deletes the .old
 * file in the background once it can. Busy stops a second call from starting while one is in
 * progress.
 */
using System.Diagnostics;
using System.IO;
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>
/// Swaps the running executable in place. A running .exe can be renamed but not overwritten, so
/// the old one moves aside and the new one takes its name.
/// </summary>
internal static class Updater
{
    public static bool Busy { get; private set; }

    public static async Task<bool> DownloadAndInstallAsync(UpdateInfo info, IProgress<double>? progress)
    {
        // Returns false at once when an update is already running. The finally block clears Busy
        // on every path.
        if (Busy)
        {
            return false;
        }
        Busy = true;

        var exe = WindowsIntegration.ExePath;
        var dir = Path.GetDirectoryName(exe)!;
        var download = Path.Combine(dir, "Dalrotec-update.tmp");
        var old = exe + ".old";

        try
        {
            await Http.DownloadAsync(info.Url, download, progress);
            if (!LooksLikeExe(download))
            {
                throw new InvalidDataException("The downloaded file is not a Windows program.");
            }
            if (!info.Matches(download))
            {
                throw new InvalidDataException("The downloaded file is not the one version.json names by its SHA-256.");
            }

            // A leftover .old file from an earlier update is deleted first so the rename below has
            // a free name. Any failure here is left for File.Move to report.
            try
            {
                File.Delete(old);
            }
            catch
            {
            }
            File.Move(exe, old);
            try
            {
                File.Move(download, exe);
            }
            catch
            {
                // If the download cannot take the exe name, the old executable is renamed back
                // before the exception is rethrown.
                File.Move(old, exe);
                throw;
            }

            SingleInstance.Release();
            Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = true, WorkingDirectory = dir });
            App.Current.Quit();
            return true;
        }
        catch (Exception e)
        {
            // Any failure is logged, the downloaded file is removed and false is returned to the
            // caller.
            WindowsIntegration.Log("Update failed: " + e);
            try
            {
                File.Delete(download);
            }
            catch
            {
            }
            return false;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Removes the version replaced at the last update, once nothing is locking it.</summary>
    public static void CleanupOld()
    {
        var old = WindowsIntegration.ExePath + ".old";
        _ = Task.Run(async () =>
        {
            // Makes up to 10 attempts one second apart, giving the replaced process about ten
            // seconds to release the file. It stops at the first success or as soon as the file is
            // gone.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (!File.Exists(old))
                    {
                        return;
                    }
                    File.Delete(old);
                    return;
                }
                catch
                {
                    await Task.Delay(1000);
                }
            }
        });
    }

    private static bool LooksLikeExe(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Requires more than 1024 bytes and the two-byte DOS header signature "MZ" at the
            // start.
            return stream.Length > 1024 && stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
        }
        catch
        {
            return false;
        }
    }
}
