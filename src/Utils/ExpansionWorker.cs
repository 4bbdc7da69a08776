/*
 * Runs queued actions one at a time, in arrival order, on a single background STA thread that is
 * started when the class is first used. BeginInvoke queues an action without waiting; InvokeAsync
 * also hands back a completion source that gets the action's result or exception. A pending count,
 * kept under CountLock, holds the Queued event set while items wait that have not started. The
 * worker lowers the count as it takes each item, before running it. After every item it calls
 * ClipboardLibHelper.OnWorkItemFinished, and errors from the item or from that call are logged
 * rather than rethrown, so the loop keeps running.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using TypinatorExpansion.ClipboardLib;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Utils;

/// <summary>The one STA thread that runs expansions and clipboard work in order.</summary>
public static class ExpansionWorker
{
    private static readonly Log log = new();
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly ManualResetEvent Queued = new(false);
    private static readonly object CountLock = new();
    private static int _pending;
    /// <summary>
    /// Declared last because static initializers run in textual order, and the new thread's loop at
    /// once reads Queue, CountLock and Queued.
    /// </summary>
    private static readonly Thread Worker = StartWorker();

    /// <summary>True while items wait that have not started yet.</summary>
    public static bool HasQueuedWork => Volatile.Read(ref _pending) > 0;

    /// <summary>Signalled while items wait.</summary>
    public static WaitHandle QueuedWorkWaitHandle => Queued;

    public static void BeginInvoke(Action action) => Enqueue(action);

    /// <summary>Queues the action; the returned source's Task completes when it has run.</summary>
    public static TaskCompletionSource<object?> InvokeAsync(Action action)
    {
        // With asynchronous continuations, code awaiting this Task does not run inline on the
        // worker thread, where it would hold up the items queued behind it.
        var done = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try
            {
                action();
                done.SetResult(null);
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        });
        return done;
    }

    private static void Enqueue(Action action)
    {
        // Reading Worker makes sure the static initializers, which start the thread, have run
        // before the first item is queued.
        _ = Worker;
        lock (CountLock)
        {
            // The count is raised before Add, so the worker can never take an item whose count has
            // not been added yet.
            _pending++;
            Queued.Set();
        }

        Queue.Add(action);
    }

    private static Thread StartWorker()
    {
        // A background thread does not keep the process alive at exit.
        var thread = new Thread(Run) { IsBackground = true, Name = "ExpansionWorker" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    private static void Run()
    {
        foreach (var action in Queue.GetConsumingEnumerable())
        {
            lock (CountLock)
            {
                // The count drops when an item is taken, not when it finishes, so HasQueuedWork
                // does not include the item that is running; the event is reset only when the last
                // waiting item is taken.
                if (--_pending == 0)
                {
                    Queued.Reset();
                }
            }

            try
            {
                action();
            }
            catch (Exception e)
            {
                log.Error("Error in expansion worker item", e);
            }

            try
            {
                ClipboardLibHelper.OnWorkItemFinished();
            }
            catch (Exception e)
            {
                log.Warn("Error after expansion worker item", e);
            }
        }
    }
}
