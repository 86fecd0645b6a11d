using System.Globalization;
using System.Text;

namespace PelraTia.App.Services;

/// <summary>
/// The difference view's runs: a minimal diff of a draft and its rewrite by grapheme cluster (a flag
/// or a toned emoji is one unit), after both are brought to NFC. Neighbouring runs of one kind are
/// merged; past <see cref="Cap"/> characters on either side the rewrite stands alone in one run.
/// </summary>
public static class TextDiff
{
    public enum Op { Equal, Added, Removed }

    public sealed record Run(Op Op, string Text);

    /// <summary>The longest side, in UTF-16 units, that is still diffed.</summary>
    public const int Cap = 4000;

    public static IReadOnlyList<Run> Runs(string before, string after)
    {
        before = before.Normalize(NormalizationForm.FormC);
        after = after.Normalize(NormalizationForm.FormC);
        if (before.Length > Cap || after.Length > Cap)
            return after.Length == 0 ? [] : [new Run(Op.Equal, after)];

        var a = Clusters(before);
        var b = Clusters(after);
        // The common ends need no table.
        int pre = 0;
        while (pre < a.Count && pre < b.Count && a[pre] == b[pre]) pre++;
        int suf = 0;
        while (suf < a.Count - pre && suf < b.Count - pre && a[^(suf + 1)] == b[^(suf + 1)]) suf++;
        int n = a.Count - pre - suf, m = b.Count - pre - suf;

        // lcs[i, j]: the longest common subsequence of the middles from a[pre + i] and b[pre + j] on.
        var lcs = new ushort[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                lcs[i, j] = a[pre + i] == b[pre + j]
                    ? (ushort)(lcs[i + 1, j + 1] + 1)
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var runs = new List<Run>();
        void Add(Op op, string text)
        {
            if (runs.Count > 0 && runs[^1].Op == op) runs[^1] = runs[^1] with { Text = runs[^1].Text + text };
            else runs.Add(new Run(op, text));
        }
        for (int k = 0; k < pre; k++) Add(Op.Equal, a[k]);
        int x = 0, y = 0;
        while (x < n || y < m)
        {
            if (x < n && y < m && a[pre + x] == b[pre + y]) { Add(Op.Equal, a[pre + x]); x++; y++; }
            else if (x < n && (y == m || lcs[x + 1, y] >= lcs[x, y + 1])) { Add(Op.Removed, a[pre + x]); x++; }
            else { Add(Op.Added, b[pre + y]); y++; }
        }
        for (int k = a.Count - suf; k < a.Count; k++) Add(Op.Equal, a[k]);
        return runs;
    }

    private static List<string> Clusters(string text)
    {
        var units = new List<string>();
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) units.Add(e.GetTextElement());
        return units;
    }
}
