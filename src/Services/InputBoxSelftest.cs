using System.Text;

namespace PelraTia.App.Services;

/// <summary>
/// The input boxes are the person's, and line endings travel in the text.
/// </summary>
public static class InputBoxSelftest
{
    private enum Which { Input, EditingText, OnboardingText }

    /// <summary>
    /// A box that behaves as XAML does: the program writes into it, and the writes arrive as
    /// TextChanged, some of them delivered late. A TextChanged raised while the program is writing is
    /// ignored, as WinUI does.
    /// </summary>
    private sealed class FakeBox
    {
        public string Text { get; private set; } = "";
        public int Writes { get; private set; }
        public bool DeliverAtOnce;
        public Action? TextChanged;
        /// <summary>
        /// Counts TextChanged reports not yet delivered; with DeliverAtOnce a program write raises
        /// its report inside Write instead.
        /// </summary>
        private int _pending;

        /// <summary>
        /// Typing and Replace change Text at once but leave their TextChanged pending, so the box
        /// can be ahead of the model until Deliver.
        /// </summary>
        public void Type(string s) { Text += s; _pending++; }
        public void Replace(string s) { Text = s; _pending++; }
        /// <summary>
        /// Writes are the program's own: "\n" becomes "\r" as the box shows it, and a write counts
        /// toward Writes, which the checks use to prove a poll or a report wrote nothing.
        /// </summary>
        public void Write(string s) { Text = s.Replace("\n", "\r"); Writes++; if (DeliverAtOnce) TextChanged?.Invoke(); else _pending++; }
        /// <summary>
        /// Delivers every pending report, one TextChanged each, in the order they were queued; with
        /// nothing pending it does nothing.
        /// </summary>
        public void Deliver() { while (_pending > 0) { _pending--; TextChanged?.Invoke(); } }
    }

    /// <summary>
    /// One box wired to one model text, either by the rule under test (OwnedText) or by the old
    /// rule, where every redraw writes the model into the box.
    /// </summary>
    private sealed class Rig
    {
        public readonly AppModel Model = new();
        public readonly FakeBox Box = new();
        public readonly OwnedText Owned;
        private readonly bool _old;
        private readonly Func<string> _read;
        private readonly Action<string> _write;

        public Rig(Which which, bool oldRule = false)
        {
            _old = oldRule;
            switch (which)
            {
                case Which.Input: _read = () => Model.Input; _write = v => Model.Input = v; break;
                case Which.EditingText: _read = () => Model.EditingText; _write = v => Model.EditingText = v; break;
                default: _read = () => Model.Onboarding.Text; _write = v => Model.Onboarding.Text = v; break;
            }
            // The reader and writer for the box and for the model go to OwnedText, so it can
            // compare the two and decide who is ahead.
            Owned = new OwnedText(() => Box.Text, Box.Write, _read, _write);
            // Under the old rule a report copies the box into the model unasked, and with a lag
            // that copy can be older than the box.
            Box.TextChanged = oldRule
                ? () => _write(TextNorm.Newlines(Box.Text))
                : Owned.BoxChanged;
            // Any model change, including the one a poll raises, redraws; this is how a poll
            // reaches the box at all.
            Model.PropertyChanged += (_, _) => Redraw();
            Model.Onboarding.PropertyChanged += (_, _) => Redraw();
            // The first redraw lines the box up with the model before any step of a script runs.
            Redraw();
        }

        public string Text { get => _read(); set => _write(value); }

        private void Redraw()
        {
            if (_old)
            {
                // Compared after newline folding, so "a\rb" in the box equals "a\nb" in the model
                // and is not rewritten; any other difference overwrites the box.
                if (TextNorm.Newlines(Box.Text) != _read()) Box.Write(_read());
            }
            else Owned.ModelChanged();
        }

        /// <summary>
        /// A poll with no status still raises model changes and so a redraw, which is what the
        /// scripts need.
        /// </summary>
        public void Poll() => Model.IngestStatusForSelftest(null);
    }

    /// <summary>The message normal use sends (a newline between the paragraphs), until it fills a box.</summary>
    private static string Sample(int length)
    {
        var sb = new StringBuilder();
        while (sb.Length < length) sb.Append("今日は晴れて、ABC xyz 123 を打つ。\r");
        return sb.ToString(0, length);
    }

    /// <summary>
    /// Polls after every pollEvery-th keystroke and delivers reports after every lag-th, so with 7
    /// and 3 the box runs up to two keystrokes ahead of the model when a poll comes.
    /// </summary>
    private static void TypeWithPolls(Rig rig, string text, int pollEvery, int lag)
    {
        for (var i = 0; i < text.Length; i++)
        {
            rig.Box.Type(text[i].ToString());
            if ((i + 1) % pollEvery == 0) rig.Poll();
            if ((i + 1) % lag == 0) rig.Box.Deliver();
        }
        // Delivers what is left and polls once more, so the final state is settled before the
        // checks.
        rig.Box.Deliver();
        rig.Poll();
    }

    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- the input boxes are the person's ---");
        var sample = Sample(300);

        // The rule this replaces, the program writes the box from the model.
        var old = new Rig(Which.Input, oldRule: true);
        TypeWithPolls(old, sample, pollEvery: 7, lag: 3);
        // How many characters the old rule dropped; reported in the message so a passing check
        // also shows how much was lost.
        var lost = sample.Length - old.Box.Text.Length;
        // This check passes only when the old rule fails, so the script is shown to be one that
        // can catch the loss.
        check(old.Box.Text != sample, "inputbox: the old rule (a redraw sets the box from the model) loses typed characters in this script (" + lost + " of " + sample.Length + ") — the test sees the bug");

        // A box most of the way being typed in is the normal case.
        var main = new Rig(Which.Input);
        TypeWithPolls(main, sample, pollEvery: 7, lag: 3);
        check(main.Box.Text == sample, "inputbox: " + sample.Length + " characters typed with a poll every 7th keystroke, the box a few keystrokes ahead of the model: none lost (" + main.Box.Text.Length + " of " + sample.Length + ")");
        // The model keeps "\n" while the box keeps "\r"; the two are compared through
        // TextNorm.Newlines.
        check(main.Text == TextNorm.Newlines(sample), "inputbox: the model holds what was typed, its line breaks as \\n");
        check(main.Box.Writes == 0, "inputbox: the program wrote the box 0 times — a poll never writes into it");

        // A poll after every keystroke, the box's reports five keystrokes late.
        var seq = new Rig(Which.Input);
        TypeWithPolls(seq, sample, pollEvery: 1, lag: 5);
        check(seq.Box.Text == sample && seq.Box.Writes == 0, "inputbox: a poll after every keystroke, TextChanged five keystrokes late: nothing lost, nothing written");

        // A paste — the box changes in a frame the redraw polls into too.
        var paste = Sample(6348);
        var big = new Rig(Which.Input, oldRule: true);
        // Replace without Deliver: the paste is in the box but unreported when the poll comes,
        // which is the frame where the old rule wrote the older model text over it.
        big.Box.Replace(paste);
        big.Poll();
        big.Box.Deliver();
        big.Poll();
        check(big.Box.Text != paste, "inputbox: the old rule empties a paste that a poll overtakes in this script — the test sees the bug");

        var bigNew = new Rig(Which.Input);
        bigNew.Box.Replace(paste);
        bigNew.Poll();
        bigNew.Box.Deliver();
        bigNew.Poll();
        check(bigNew.Box.Text == paste && bigNew.Text == TextNorm.Newlines(paste), "inputbox: a paste of " + paste.Length + " characters with a poll before the box reports it stays, in the box and in the model");
        check(bigNew.Box.Writes == 0, "inputbox: and the program wrote nothing into the box");

        // Flush takes what the box shows, and its TextChanged changes nothing.
        var flushed = new Rig(Which.Input);
        flushed.Box.Replace("あとで");
        flushed.Owned.Flush();
        check(flushed.Text == "あとで", "inputbox: Flush gives the model a box that is ahead of it, before its TextChanged comes");
        flushed.Box.Deliver();
        check(flushed.Text == "あとで" && flushed.Box.Text == "あとで", "inputbox: and the TextChanged that comes after changes nothing");

        var stale = new Rig(Which.Input);
        stale.Box.Replace("前");
        stale.Box.Deliver();
        // The model gets newer text after the box's report, so Flush must see the box as behind,
        // not ahead.
        stale.Text = "AI のアプリから届いた文";
        stale.Owned.Flush();
        check(stale.Text == "AI のアプリから届いた文", "inputbox: Flush does not put the box's older text over a model that has new text");

        // Nothing typed in, the box left alone for a thousand polls.
        var idle = new Rig(Which.Input);
        idle.Box.Type("x");
        // A thousand polls with one keystroke unreported must write the box zero times.
        for (var _ = 0; _ < 1000; _++) idle.Poll();
        check(idle.Box.Text == "x" && idle.Box.Writes == 0, "inputbox: 1,000 polls while the box is ahead of the model write nothing");
        idle.Box.Deliver();
        check(idle.Text == "x", "inputbox: the keystroke reaches the model when the box reports it");

        // The program changes the text — an AI app's, a clear, a replace.
        var prog = new Rig(Which.Input);
        prog.Text = "from an AI app";
        check(prog.Box.Text == "from an AI app" && prog.Box.Writes == 1, "inputbox: a change the program made (an AI app's text) is put into the box, once");
        for (var _ = 0; _ < 20; _++) { prog.Poll(); prog.Box.Deliver(); }
        check(prog.Box.Writes == 1 && prog.Text == "from an AI app", "inputbox: later polls and the box's own report of the write change nothing");
        prog.Box.Type("!");
        prog.Poll();
        prog.Box.Deliver();
        check(prog.Text == "from an AI app!" && prog.Box.Text == "from an AI app!" && prog.Box.Writes == 1, "inputbox: typing goes on from the program's text");

        prog.Text = "";
        check(prog.Box.Text == "" && prog.Box.Writes == 2, "inputbox: a clear by the program empties the box");
        prog.Box.Deliver();
        prog.Poll();
        check(prog.Text == "" && prog.Box.Text == "", "inputbox: and it stays empty");

        // A change by the program shows even while a keystroke is in flight.
        var inFlight = new Rig(Which.Input);
        inFlight.Box.Type("abc");
        inFlight.Box.Deliver();
        inFlight.Box.Type("d");           // typed, its TextChanged still in flight
        // The program's change comes after the unreported "d", so the model wins and the late
        // report of "abc d" must not undo it.
        inFlight.Text = "Alt+C text";    // the program clears / replaces whatever the box holds
        inFlight.Box.Deliver();
        inFlight.Poll();
        check(inFlight.Box.Text == "Alt+C text" && inFlight.Text == "Alt+C text",
            "inputbox: a change by the program shows even with a keystroke in flight (the model's word is the later)");

        // A change by the program to the text the box already holds puts nothing in it.
        var same = new Rig(Which.Input);
        // The box holds "\r" where the program sets "\n"; being the same text, no write follows
        // and the caret is not moved.
        same.Box.Type("a\rb");                         // the box holds this, and the model "a\nb" (same text)
        same.Text = "a\nb";                            // the program put it there anyway
        check(same.Box.Writes == 0 && same.Box.Text == "a\rb", "inputbox: a change by the program to the text the box already holds is not written into it (the caret stays where it is)");
        same.Box.Deliver();
        same.Poll();
        check(same.Text == "a\nb" && same.Box.Writes == 0, "inputbox: and the box's report of it changes nothing");

        // The order of events does not matter: a TextChanged delivered while the program is writing
        // it is ignored.
        var racing = new Rig(Which.Input) { Box = { DeliverAtOnce = true } };
        racing.Text = "from an AI app";
        check(racing.Box.Text == "from an AI app" && racing.Text == "from an AI app" && racing.Box.Writes == 1, "inputbox: a TextChanged delivered inside the program's own write is harmless");
        racing.Box.Type("!");
        racing.Box.Deliver();
        check(racing.Text == "from an AI app!", "inputbox: and typing after it still reaches the model");

        // Line endings travel in the text.
        var lines = new Rig(Which.Input);
        lines.Box.Type("a\rb");
        lines.Poll();
        lines.Box.Deliver();
        lines.Poll();
        check(lines.Text == "a\nb" && lines.Box.Text == "a\rb" && lines.Box.Writes == 0, "inputbox: a line break typed in the box is \\n in the model and is not written back");
        lines.Text = "x\ny";
        check(lines.Box.Text == "x\ry" && lines.Box.Writes == 1, "inputbox: a line break in the model's text reaches the box");
        lines.Box.Deliver();
        lines.Poll();
        check(lines.Text == "x\ny" && lines.Box.Writes == 1, "inputbox: and comes back as it went");

        // Japanese conversion in the box, with polls all through it.
        var jp = new Rig(Which.Input);
        jp.Box.Type("今日は");
        jp.Box.Deliver();
        // While Composing is true every candidate is the person's, and a poll in the middle of the
        // conversion must not write into the box.
        jp.Owned.Composing = true;
        foreach (var cand in new[] { "に", "にほ", "にほん", "にほんご" })
        {
            jp.Box.Replace("今日は" + cand);
            jp.Poll();
            jp.Box.Deliver();
            jp.Poll();
        }
        jp.Box.Replace("今日は日本語");
        jp.Owned.Composing = false;
        jp.Poll();
        jp.Box.Deliver();
        jp.Poll();
        check(jp.Box.Text == "今日は日本語" && jp.Text == "今日は日本語" && jp.Box.Writes == 0, "inputbox: a Japanese conversion with polls all through it: the text is the person's, not written once");

        // A program change waits while a conversion is open.
        var busy = new Rig(Which.Input);
        busy.Box.Type("今日は");
        busy.Box.Deliver();
        busy.Owned.Composing = true;
        busy.Box.Replace("今日はに");
        busy.Box.Deliver();
        // The program's change is held back while a conversion is open and written only once it
        // ends, then exactly once.
        busy.Text = "Z";     // the program clears while the conversion's word is in the box
        check(busy.Box.Text == "今日はに" && busy.Box.Writes == 0, "inputbox: the program's change waits while a conversion is open (the box is not written)");
        busy.Owned.Composing = false;
        busy.Poll();
        check(busy.Box.Text == "Z" && busy.Box.Writes == 1, "inputbox: and is put in when the conversion ends");
        busy.Box.Deliver();
        busy.Poll();
        check(busy.Text == "Z" && busy.Box.Writes == 1, "inputbox: nothing more follows");

        // The two boxes one at a time: the hand-correction box, and the onboarding writing box.
        var edit = new Rig(Which.EditingText);
        edit.Text = "abc";
        check(edit.Box.Text == "abc" && edit.Box.Writes == 1, "inputbox: the hand-correction box shows the text it is opened with");
        TypeWithPolls(edit, Sample(120), pollEvery: 5, lag: 2);
        check(edit.Box.Text == "abc" + Sample(120) && edit.Box.Writes == 1, "inputbox: typing into it with polls: nothing lost");

        // A new hand-correction is put in, and a conversion left open in the old one does not hold
        // it back.
        var reopen = new Rig(Which.EditingText);
        reopen.Text = "abc";
        reopen.Box.Deliver();
        // Write puts text in the box behind the model's back, so only a reset makes the redraw
        // take the model's text again.
        reopen.Box.Write("stale");          // the same text as the model's, but no longer what the box holds
        reopen.Poll();
        check(reopen.Box.Text == "stale", "inputbox: without a reset the redraw leaves a box the model has not changed");
        // A conversion left open must not hold back the text a reset puts in.
        reopen.Owned.Composing = true;
        reopen.Owned.Reset();
        reopen.Poll();
        check(reopen.Box.Text == "abc", "inputbox: a new hand-correction takes the model's text whatever the box held — and a conversion left open in the old one does not hold it back");

        var writing = new Rig(Which.OnboardingText);
        TypeWithPolls(writing, Sample(200), pollEvery: 6, lag: 3);
        check(writing.Box.Text == Sample(200) && writing.Text == TextNorm.Newlines(Sample(200)) && writing.Box.Writes == 0, "inputbox: the onboarding writing box: 200 characters typed with polls, none lost, none written");
        writing.Text = "";     // the piece sent
        check(writing.Box.Text == "" && writing.Box.Writes == 1, "inputbox: the writing box is emptied when the model empties it (a piece sent)");

        // Composing reports an open conversion, and InputIsUnsent counts it, also before the
        // box's text reaches the model.
        var conv = new Rig(Which.Input);
        // Composing is wired to this box, so InputIsComposing and InputIsUnsent can see a
        // conversion before its text reaches the model.
        conv.Model.Composing = () => conv.Owned.Composing;
        check(!conv.Model.InputIsUnsent && !conv.Model.InputIsComposing,
            "inputbox: an empty box with no conversion is not unsent typing (an AI app's text may go in)");

        conv.Owned.Composing = true;
        conv.Box.Replace("か");            // the conversion's word in the emptied box
        check(conv.Model.Input == "" && conv.Model.InputIsComposing && conv.Model.InputIsUnsent,
            "inputbox: a conversion open in the emptied box is unsent typing before its text reaches the model");

        // The text reaches the model.
        conv.Box.Deliver();
        conv.Poll();
        check(conv.Model.InputIsUnsent, "inputbox: and while its text is in the model");

        conv.Box.Replace("書");            // the conversion continues
        conv.Owned.Composing = false;      // now committed
        conv.Poll();
        conv.Box.Deliver();
        conv.Poll();
        check(conv.Model.Input == "書" && conv.Model.InputIsUnsent && !conv.Model.InputIsComposing,
            "inputbox: once committed it is unsent typing as before");

        // Without a window Composing is null, and nothing regresses.
        var m = new AppModel();
        check(!m.InputIsComposing && !m.InputIsUnsent,
            "inputbox: a model without a window has no conversion (Composing is null)");
    }
}
