using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelraTia.App.Services;

/// <summary>
/// Keep the PC awake while ZALVAREN Style is writing a rewrite.
///
/// Only the edges are passed on: a second hold or a second release says nothing.
/// </summary>
public sealed class SleepGuard
{
    private readonly Action<bool> _apply;
    private readonly object _gate = new();
    private bool _held;

    public SleepGuard(Action<bool> apply) => _apply = apply;

    public bool Held { get { lock (_gate) return _held; } }

    public static SleepGuard System() => new(ExecutionState.Apply);

    public void Hold() => Change(true);

    public void Release() => Change(false);

    /// <summary>
    /// The gate makes the compare and the call one step, so two threads racing cannot both pass on
    /// the same edge, and edges go out in order.
    /// </summary>
    private void Change(bool hold)
    {
        lock (_gate)
        {
            if (_held == hold)
                return;
            _held = hold;
            _apply(hold);
        }
    }
}

/// <summary>
/// SetThreadExecutionState, on its own thread: it is per-thread state, so every request
/// is made from the one background thread started on the first call.
/// </summary>
internal static class ExecutionState
{
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsContinuous = 0x80000000;

    /// <summary>
    /// Requests are queued in the order given, so the single thread applies hold and release in the
    /// same order as SleepGuard.
    /// </summary>
    private static readonly BlockingCollection<bool> Requests = [];
    private static int _started;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public static void Apply(bool hold)
    {
        // Exchange lets exactly one caller start the thread, even when the first calls come at the
        // same time.
        if (Interlocked.Exchange(ref _started, 1) == 0)
            new Thread(Loop) { IsBackground = true, Name = "zalvaren-style-awake" }.Start();
        Requests.Add(hold);
    }

    private static void Loop()
    {
        foreach (var hold in Requests.GetConsumingEnumerable())
        {
            try
            {
                // Without SystemRequired, Continuous alone clears the earlier request, and the PC
                // may sleep again.
                var flags = hold ? EsContinuous | EsSystemRequired : EsContinuous;
                // A return of zero means Windows refused the request; the previous state is not
                // used otherwise.
                var previous = SetThreadExecutionState(flags);
                NativeLog.Write(
                    previous == 0
                        ? $"awake: {(hold ? "hold" : "release")} refused by Windows"
                        : $"awake: {(hold ? "kept awake while it writes" : "let go; the PC may sleep again")}");
            }
            catch (Exception e)
            {
                NativeLog.Write($"awake: {(hold ? "hold" : "release")} failed ({e.GetType().Name})");
            }
        }
    }
}
