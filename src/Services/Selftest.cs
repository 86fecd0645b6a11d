using Microsoft.UI.Dispatching;

namespace PelraTia.App.Services;

/// <summary>
/// <c>--selftest</c>: every self-test table, run off the UI thread (several block on their own
/// awaits), with passes and failures counted; <c>--selftest-quota</c> runs the quota's table alone.
/// Each failed check and a closing "N passed, N failed" line go to <see cref="LogPath"/> and the
/// native log; the exit code says whether anything failed, and the app quits.
/// </summary>
public static class Selftest
{
    private static readonly string[] Args = Environment.GetCommandLineArgs();

    private static bool QuotaOnly { get; } = Args.Contains("--selftest-quota", StringComparer.OrdinalIgnoreCase);

    public static bool Requested { get; } = QuotaOnly || Args.Contains("--selftest", StringComparer.OrdinalIgnoreCase);

    public static string LogPath => Path.Combine(AppPaths.SupportDir, "logs", "selftest.log");

    private static readonly (string Name, Action<Action<bool, string>, Action<string>> Run)[] Tables =
    [
        ("paste plan", PastePlanSelftest.Run),
        ("split rules", SplitRulesSelftest.Run),
        ("dialog rules", DialogRulesSelftest.Run),
        ("window rules", WindowRulesSelftest.Run),
        ("tray", TraySelftest.Run),
        ("key-point fields", KeypointFieldsSelftest.Run),
        ("units", UnitsSelftest.Run),
        ("diff", DiffSelftest.Run),
        ("guide", GuideSelftest.Run),
        ("onboarding", OnboardingSelftest.Run),
        ("trial", TrialSelftest.Run),
        ("sleep guard", SleepGuardSelftest.Run),
        ("input box", InputBoxSelftest.Run),
        ("split model", SplitModelSelftest.Run),
        ("account switch", AccountSwitchSelftest.Run),
    ];

    /// <summary>Returns at once; the tables run on a pool thread and the app quits when they are done.</summary>
    public static void Run(AppModel model, DispatcherQueue ui)
    {
        _ = Task.Run(async () =>
        {
            var log = new List<string>();
            int passed = 0, failed = 0;
            void Check(bool ok, string what)
            {
                lock (log)
                {
                    if (ok) { passed++; return; }
                    failed++;
                    log.Add(what + " FAILED");
                }
                NativeLog.Write("selftest: FAILED " + what);
            }
            void Say(string line) { lock (log) log.Add(line); }

            (string Name, Action<Action<bool, string>, Action<string>> Run)[] tables = QuotaOnly ? [("quota", QuotaSelftest.Run)] : Tables;
            foreach (var (name, run) in tables)
            {
                // A table that throws counts as one failure, and the tables after it still run.
                try { run(Check, Say); }
                catch (Exception ex) { Check(false, $"{name}: {ex.GetType().Name}: {ex.Message}"); }
            }
            var closing = $"{passed} passed, {failed} failed";
            lock (log) log.Add(closing);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.WriteAllLines(LogPath, log);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                NativeLog.Write("selftest: the log could not be written (" + ex.GetType().Name + ")");
            }
            NativeLog.Write($"selftest: {closing} ({LogPath})");
            Environment.ExitCode = failed > 0 ? 1 : 0;
            await App.QuitAsync();
        });
    }
}
