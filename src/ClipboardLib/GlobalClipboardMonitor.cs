/*
 * Polls the clipboard sequence number every 5 ms on a background thread and raises
 * ClipboardChanged there when it differs from the last value seen. Dispose sets the stop event and
 * waits up to one second for the thread.
 */
using TypinatorExpansion.External;

namespace TypinatorExpansion.ClipboardLib;

/// <summary>Raises ClipboardChanged whenever the clipboard's sequence number moves (any process's write).</summary>
public sealed class GlobalClipboardMonitor : IDisposable
{
    private const int PollMillis = 5;
    private readonly ManualResetEvent _stop = new(false);
    private readonly Thread _thread;

    public event EventHandler? ClipboardChanged;

    public GlobalClipboardMonitor()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "ClipboardMonitor" };
        _thread.Start();
    }

    private void Run()
    {
        // Taken before the loop, so writes made before construction raise no event.
        uint last = WindowsNative.GetClipboardSequenceNumber();
        while (!_stop.WaitOne(PollMillis))
        {
            uint sequence = WindowsNative.GetClipboardSequenceNumber();
            if (sequence != last)
            {
                last = sequence;
                // Handlers run on the polling thread; a slow handler delays the next poll.
                ClipboardChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public void Dispose()
    {
        _stop.Set();
        _thread.Join(1000);
    }
}
