using TypinatorExpansion.External;
using TypinatorExpansion.Expansion;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Interaction;

/// <summary>
/// Captures keystrokes that arrive while an expansion is running and replays them once it
/// finishes.
/// </summary>
public static class BlockedKeyQueue
{
    private static readonly Log log = new();
    private static readonly object Gate = new();
    /// <summary>
    /// Vk and Scan are narrowed to ushort on enqueue; Text is empty for non-printable keys and for
    /// all key-ups, which is what routes an entry to ReplayKey instead of SendText.
    /// </summary>
    public readonly record struct BlockedKey(ushort Vk, ushort Scan, bool IsKeyDown, bool IsExtended, string Text);
    private const int Capacity = 64;
    private const int VK_ESCAPE = 0x1B;

    /// <summary>
    /// Fixed-size backing store; only indices below _count are live, so resetting _count discards
    /// entries without clearing the array.
    /// </summary>
    private static readonly BlockedKey[] Entries = new BlockedKey[Capacity];
    private static int _count;
    // Virtual keys whose printable key-down was queued as text; their matching key-up is
    // dropped. Cleared on Escape, on overflow, on Discard and when a replay starts or ends.
    private static readonly HashSet<int> PendingTextUps = [];
    // Virtual keys whose next key-up is dropped instead of queued (keys sent to release an
    // activation chord). Cleared on Discard and when a replay starts or ends.
    private static readonly HashSet<int> SkippedChordVks = [];
    // Set on overflow or Escape. Everything typed from that point on is dropped rather than
    // replayed out of context. Cleared by ReplayPending and Discard.
    private static bool _overflowed;
    // Set while queued entries are being replayed, so the low-level hook can distinguish
    // replayed input from new user input.
    private static volatile bool _replaying;

    /// <summary>
    /// True only while queued entries are being replayed.
    /// </summary>
    public static bool IsReplaying => _replaying;

    /// <summary>
    /// Number of enqueues begun during a replay that have not completed yet; the replay does
    /// not end while any are in flight.
    /// </summary>
    private static int _replayEnqueuesInFlight;

    /// <summary>
    /// Atomically increments the counter only while replaying — used by <c>TypinatorInputListener</c>'s
    /// hook-enqueue guard instead of checking <see cref="IsReplaying"/> and enqueueing in
    /// separate steps, so a key enqueued during a replay is still picked up by the drain loop.
    /// <see cref="EndReplayEnqueue"/> releases the guard once the enqueue completes.
    /// </summary>
    public static bool TryBeginReplayEnqueue()
    {
        lock (Gate)
        {
            if (!_replaying)
                return false;

            // Incremented under the same lock that reads _replaying, so the drain loop cannot see
            // zero in-flight enqueues and end the replay between the check and the enqueue.
            _replayEnqueuesInFlight++;
            return true;
        }
    }

    public static void EndReplayEnqueue()
    {
        lock (Gate)
        {
            // Must pair with a successful TryBeginReplayEnqueue; an unmatched call drives the
            // counter negative and the drain loop then never sees zero and ends the replay.
            _replayEnqueuesInFlight--;
        }
    }

    public static int PendingCount
    {
        get
        {
            lock (Gate)
            {
                return _count;
            }
        }
    }

    /// <summary>
    /// Records a key event: Escape aborts (discarding queued keys too), anything else is queued
    /// for replay after the expansion completes. Called from the low-level hook while an
    /// expansion is running, so this must stay cheap.
    /// </summary>
    public static void Enqueue(int vk, int scanCode, bool isKeyDown, bool isExtended, string text)
    {
        lock (Gate)
        {
            if (vk == VK_ESCAPE)
            {
                // Escape is checked before the overflow flag, so it always clears the queue even
                // after an overflow, and is itself never queued or replayed.
                _count = 0;
                PendingTextUps.Clear();
                _overflowed = true;
                return;
            }

            if (_overflowed)
                return;

            // Each printable key-down adds its vk once, so one key-up is swallowed per key; a
            // second down of the same key before its up is still tracked as one entry.
            if (!isKeyDown && PendingTextUps.Remove(vk))
                return;

            // Checked after PendingTextUps, so a key-up swallowed there leaves the chord skip
            // armed for the next key-up of that key.
            if (!isKeyDown && SkippedChordVks.Remove(vk))
                return;

            // Capacity is checked before the entry is added, so the 64th entry fits and the 65th
            // triggers the discard.
            if (_count >= Capacity)
            {
                // At the queue limit all queued keys are discarded, and keys typed after the
                // overflow are dropped until the next drain (see the _overflowed early return
                // above) rather than replayed out of sequence.
                log.Warn("Blocked-key queue overflow ({} entries) — discarding all keys typed during this expansion", Capacity);
                _count = 0;
                PendingTextUps.Clear();
                _overflowed = true;
                return;
            }

            // A printable key-down is queued as text, so its matching key-up is dropped.
            bool printable = isKeyDown && text.Length > 0 && !char.IsControl(text[0]);
            if (printable)
                PendingTextUps.Add(vk);

            // Non-printable key-downs and all queued key-ups carry empty text and are replayed as
            // raw key events.
            Entries[_count++] = new BlockedKey((ushort)vk, (ushort)scanCode, isKeyDown, isExtended, printable ? text : string.Empty);
        }
    }

    /// <summary>
    /// Queues text for replay as a single entry. Unlike <see cref="Enqueue"/> this never
    /// aborts — it only overflow-bounds.
    /// </summary>
    public static void EnqueueReinjectedText(string text)
    {
        if (text.Length == 0)
            return;

        lock (Gate)
        {
            // Once Escape or an overflow has set the flag, re-injected text is dropped too,
            // keeping the queue consistent with what the user aborted.
            if (_overflowed)
                return;

            if (_count >= Capacity)
            {
                log.Warn("Blocked-key queue overflow — cannot queue re-injected trigger text");
                _count = 0;
                PendingTextUps.Clear();
                _overflowed = true;
                return;
            }

            // Vk 0 marks a text-only entry; AsString leaves these out of its key list.
            Entries[_count++] = new BlockedKey(0, 0, true, false, text);
        }
    }

    /// <summary>
    /// Records a key sent to release an activation chord, so the next key-up of this virtual
    /// key is dropped on arrival instead of being queued.
    /// </summary>
    public static void SkipChordKey(int vk)
    {
        lock (Gate)
        {
            SkippedChordVks.Add(vk);
        }
    }

    /// <summary>Discards all queued keys.</summary>
    public static void Discard(string reason)
    {
        lock (Gate)
        {
            _count = 0;
            _overflowed = false;
            PendingTextUps.Clear();
            SkippedChordVks.Clear();
        }
    }

    /// <summary>
    /// Replays a snapshot of the queued keystrokes, followed by any keys queued while the
    /// replay runs. Returns how many entries were replayed; 0 when nothing was queued, when
    /// the replay is declined or when it fails.
    /// </summary>
    public static int ReplayPending()
    {
        try
        {
            return ReplayPendingCore();
        }
        catch (Exception e)
        {
            log.Error("Error replaying queued key events", e);
            return 0;
        }
    }

    private static int ReplayPendingCore()
    {
        BlockedKey[]? snapshot = null;
        int count;
        lock (Gate)
        {
            count = _count;
            // Starting a replay resets the abort state so keys typed during this replay are queued
            // normally.
            _overflowed = false;
            SkippedChordVks.Clear();
            PendingTextUps.Clear();
            if (count > 0)
            {
                snapshot = new BlockedKey[count];
                // The copy is taken under the lock so the hook can keep enqueueing into Entries
                // while the snapshot replays outside it.
                Array.Copy(Entries, snapshot, count);
                _count = 0;
            }
        }
        if (snapshot == null)
            return 0;

        // Decline while the foreground window is not the expanded app's window.
        IntPtr suppressed = ExpansionConfig.ActiveExpansionWindowHandle;
        IntPtr foreground = WindowsNative.GetForegroundWindow();
        // When either handle is unknown (zero) the replay goes ahead. Declining returns 0 with the
        // snapshot already removed from the queue, so those keys are lost.
        if (suppressed != IntPtr.Zero && foreground != IntPtr.Zero && foreground != suppressed)
        {
            return 0;
        }

        lock (Gate)
        {
            _replaying = true;
        }

        int replayed = 0;
        try
        {
            while (true)
            {
                for (int i = 0; i < count; i++)
                {
                    // A new expansion started mid-replay; the unreplayed keys go back to the queue
                    // front and this replay stops, so the new expansion's own queue replays them
                    // in order.
                    if (ExpansionConfig.IsExpanding)
                    {
                        RequeueFront(snapshot, i, count);
                        return replayed + i;
                    }

                    ReplayEntry(snapshot[i]);
                    KeyboardSender.WaitMillis(ExpansionSettings.ReplayKeyDelayMs);
                }

                replayed += count;
                snapshot = null;
                while (snapshot == null)
                {
                    lock (Gate)
                    {
                        // Escape or overflow during the replay drops whatever was queued since,
                        // and ends the replay.
                        if (_overflowed)
                        {
                            _count = 0;
                            _overflowed = false;
                            EndReplay();
                            return replayed;
                        }
                        if (_count > 0)
                        {
                            count = _count;
                            snapshot = new BlockedKey[count];
                            Array.Copy(Entries, snapshot, count);
                            _count = 0;
                            break;
                        }
                        // Waiting for in-flight enqueues keeps a key the hook admitted via
                        // TryBeginReplayEnqueue from being stranded after _replaying goes false.
                        if (_replayEnqueuesInFlight == 0)
                        {
                            EndReplay();
                            return replayed;
                        }
                    }
                    // Polls every millisecond until an in-flight enqueue lands or completes empty.
                    KeyboardSender.WaitMillis(1);
                }
            }
        }
        finally
        {
            lock (Gate)
            {
                // Covers exceptions and the requeue return path, where the loop did not call
                // EndReplay itself.
                if (_replaying)
                    EndReplay();
            }
        }
    }

    /// <summary>
    /// Must be called with Gate held.
    /// </summary>
    private static void EndReplay()
    {
        _replaying = false;
        PendingTextUps.Clear();
        SkippedChordVks.Clear();
    }

    private static void ReplayEntry(in BlockedKey entry)
    {
        if (entry.Text.Length > 0)
        {
            // Seeds the pending buffer with replayed text so it can still take part in trigger
            // matching.
            PendingBufferSeed.Append(entry.Text);
            KeyboardHandler.SendText(entry.Text);
            return;
        }
        KeyboardSender.ReplayKey(entry);
    }

    /// <summary>
    /// Puts the unreplayed remainder of <paramref name="snapshot"/> (indices from
    /// <paramref name="start"/>) back at the front of the queue, ahead of anything the user
    /// typed during this replay. Preserves key ordering when an expansion starts mid-replay;
    /// if the combined queue would exceed capacity, the tail is dropped.
    /// </summary>
    private static void RequeueFront(BlockedKey[] snapshot, int start, int count)
    {
        lock (Gate)
        {
            int remaining = count - start;
            // An abort during the replay wins: the unreplayed remainder is dropped rather than
            // requeued.
            if (_overflowed)
                return;

            int newTotal = remaining + _count;
            if (newTotal > Capacity)
            {
                log.Warn("Blocked-key queue overflow while re-queueing {} replay events ahead of {} queued ones — dropping the tail",
                    remaining, _count);
                // Example: 50 remaining plus 20 queued gives 70, capped to 64, so the last 6 of
                // the user's newer keys are lost while the older remainder survives.
                newTotal = Capacity;
            }

            // Shift existing entries up by |remaining|, then place the replay remainder at
            // the front.
            for (int i = newTotal - remaining - 1; i >= 0; i--)
                Entries[remaining + i] = Entries[i];
            for (int i = 0; i < remaining; i++)
                Entries[i] = snapshot[start + i];
            _count = newTotal;
        }
    }

    /// <summary>Summary of queued entries for logs.</summary>
    public static string Describe()
    {
        lock (Gate)
        {
            int textCount = Entries.Take(_count).Count(e => e.Text.Length > 0);
            return $"{_count} events ({textCount} text, {_count - textCount} key)";
        }
    }

    /// <summary>Typed text and virtual keys in the queue.</summary>
    public static string AsString()
    {
        lock (Gate)
        {
            return "'" + string.Join("", Entries.Take(_count).Select(e => e.Text)) +
                $"' ({_count}) [" + string.Join(",", Entries.Take(_count).Where(e => e.Vk != 0).Select(e => e.Vk)) + "]";
        }
    }
}
