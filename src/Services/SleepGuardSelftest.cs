/*
 * Checks that SleepGuard passes on only changes of its held state, recording each call in a list
 * instead of calling Windows. It then checks that AppModel holds the PC awake when a run starts
 * and lets go when the run is dropped, finishes or fails. Each result goes to check with a
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelraTia.App.Services;

public static class SleepGuardSelftest
{
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- keeping the PC awake while a rewrite runs ---");
        {
            var calls = new List<bool>();
            var guard = new SleepGuard(calls.Add);
            check(!guard.Held && calls.Count == 0, "awake: nothing is held at first");
            // Release before any Hold finds the state already released, so nothing is recorded.
            guard.Release();
            check(calls.Count == 0, "awake: letting go when nothing is held says nothing");
            guard.Hold();
            check(guard.Held && calls.SequenceEqual([true]), "awake: the first hold says hold");
            guard.Hold();
            check(calls.Count == 1, "awake: a second hold says nothing");
            guard.Release();
            check(!guard.Held && calls.SequenceEqual([true, false]), "awake: letting go says release");
            guard.Release();
            check(calls.Count == 2, "awake: a second release says nothing");
            // A second hold after a release is a new edge, so both calls are recorded in order.
            guard.Hold();
            guard.Release();
            check(calls.SequenceEqual([true, false, true, false]), "awake: held and let go again, in order");

            var seen = new List<bool>();
            // The model's file path is in the temp folder and includes the process id, so parallel
            // test runs use separate files.
            var model = new AppModel(Path.Combine(Path.GetTempPath(), "zalvaren-split-selftest-" + Environment.ProcessId + ".json"))
            {
                // Replacing Sleep sends the model's hold and release calls into seen.
                Sleep = new SleepGuard(seen.Add),
            };
            model.BeginRunForSelftest();
            check(model.Working && seen.SequenceEqual([true]), "awake: a rewrite that starts holds the PC awake");
            model.ForgetWritingPanesForSelftest();
            check(!model.Working && seen.SequenceEqual([true, false]), "awake: a rewrite that is dropped (sign-out) lets it go");
            model.BeginRunForSelftest();
            model.EndRunForSelftest(null);
            check(!model.Working && seen.SequenceEqual([true, false, true, false]), "awake: a rewrite that finished lets it go");
            model.BeginRunForSelftest();
            // Passing a status key to EndRunForSelftest stands for a failed run, and null stands
            // for a finished one.
            model.EndRunForSelftest("status_error_network");
            check(!model.Working && seen.SequenceEqual([true, false, true, false, true, false]), "awake: a rewrite that failed lets it go");
            model.DisconnectForSelftest();
        }
    }
}
