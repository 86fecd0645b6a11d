/*
 * Runs the app's self-test routines under xUnit, one fact for each routine. Each routine gets a
 * check callback and a message callback from Passes, and the fact fails with the list of every
 * failed check.
 */
using PelraTia.App.Services;
using Xunit;

namespace PelraTia.App.Tests;

/// <summary>The app's own self-tests (what --selftest runs), one test a self-test class.</summary>
public class SelftestTests
{
    /// <summary>Runs one self-test and fails naming every check that failed.</summary>
    internal static void Passes(Action<Action<bool, string>, Action<string>> run)
    {
        // Collects the label of every failed check so that one failure does not hide the others.
        var failed = new List<string>();
        // Only checks whose ok is false are kept; the message callback discards what it receives.
        run((ok, what) => { if (!ok) failed.Add(what); }, _ => { });
        // When the list is empty the assertion passes and its message is never shown.
        Assert.True(failed.Count == 0, "failed checks:\n" + string.Join("\n", failed));
    }

    [Fact] public void PastePlan() => Passes(PastePlanSelftest.Run);
    [Fact] public void SplitRules() => Passes(SplitRulesSelftest.Run);
    [Fact] public void DialogRules() => Passes(DialogRulesSelftest.Run);
    [Fact] public void KeypointFields() => Passes(KeypointFieldsSelftest.Run);
    [Fact] public void Units() => Passes(UnitsSelftest.Run);
    [Fact] public void WindowRules() => Passes(WindowRulesSelftest.Run);
    [Fact] public void Diff() => Passes(DiffSelftest.Run);
    [Fact] public void Guide() => Passes(GuideSelftest.Run);
    [Fact] public void Onboarding() => Passes(OnboardingSelftest.Run);
    [Fact] public void Quota() => Passes(QuotaSelftest.Run);
    [Fact] public void Trial() => Passes(TrialSelftest.Run);
    [Fact] public void SleepGuard() => Passes(SleepGuardSelftest.Run);
    [Fact] public void InputBox() => Passes(InputBoxSelftest.Run);
    [Fact] public void SplitModel() => Passes(SplitModelSelftest.Run);
    [Fact] public void AccountSwitch() => Passes(AccountSwitchSelftest.Run);
    [Fact] public void Tray() => Passes(TraySelftest.Run);
}
