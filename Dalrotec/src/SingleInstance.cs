using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotec;

/// <summary>
/// One tray app: the named mutex arbitrates ownership, a local pipe carries messages to the
/// owner (launching the app while another instance is already up just hands it the command line).
/// </summary>
internal static class SingleInstance
{
    private const string MutexName = @"Local\Dalrotec.Windows.SingleInstance";
    private const string PipeName = "dalrotec-windows-ipc";

    private static Mutex? _mutex;
    private static CancellationTokenSource? _serverCancel;

    /// <summary>True if this process is the one true instance.</summary>
    public static bool TryAcquire()
    {
        // initiallyOwned: true takes ownership in the same call; acquired tells whether this
        // process really got it.
        _mutex = new Mutex(true, MutexName, out bool acquired);
        if (!acquired)
        {
            // A non-owner drops its handle at once so it never holds the name open.
            _mutex.Dispose();
            _mutex = null;
        }
        return acquired;
    }

    /// <summary>
    /// Acquire with retry, for the relaunch path: the replaced process may still hold the
    /// mutex for a moment while it exits. Retries cover the handoff gap.
    /// </summary>
    public static bool TryAcquire(TimeSpan patience)
    {
        var deadline = DateTime.UtcNow + patience;
        while (true)
        {
            if (TryAcquire())
            {
                return true;
            }

            // The deadline is checked after an attempt, so even a zero patience tries once.
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }

            Thread.Sleep(250);
        }
    }

    /// <summary>Release on exit: next launch must be able to take ownership and spin its own server.</summary>
    public static void Release()
    {
        try { _serverCancel?.Cancel(); } catch { }
        // ReleaseMutex throws when called from a thread that does not own it; the catch keeps exit
        // going, and the handle is cleared regardless.
        try { _mutex?.ReleaseMutex(); _mutex?.Dispose(); } catch { }
        _mutex = null;
    }

    /// <summary>Non-owner side: hand the other instance its command line.</summary>
    public static void SendToPrimary(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(3000);
            using var writer = new System.IO.StreamWriter(client);
            // Arguments go one per line; an empty command line is sent as --show so a bare
            // relaunch still brings up the window.
            writer.Write(string.Join("\n", args.Length == 0 ? new[] { "--show" } : args));
            writer.Flush();
        }
        catch
        {
            // Owner gone or unresponsive — nothing to hand over.
        }
    }

    /// <summary>Owner side: serve one connection at a time, forever, on a background task.</summary>
    public static void StartServer(Action<string[]> onMessage)
    {
        var cancel = new CancellationTokenSource();
        _serverCancel = cancel;
        _ = Task.Run(async () =>
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // One server instance at a time: a second client waits or times out on its 3 s
                    // Connect until the loop makes a new pipe.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(cancel.Token).ConfigureAwait(false);
                    using var reader = new System.IO.StreamReader(server);
                    // The message ends when the client closes its side, so ReadToEnd needs no
                    // length prefix.
                    var text = await reader.ReadToEndAsync().ConfigureAwait(false);
                    // Empty lines and surrounding whitespace are removed before the handler sees
                    // the arguments.
                    var args = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // onMessage runs on a pool thread; the handler must marshal to the UI itself.
                    onMessage(args);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    // A broken client mid-handshake must not kill the server.
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
        });
    }
}
