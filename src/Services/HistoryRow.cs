using System;
using System.Globalization;

namespace PelraTia.App.Services;

/// <summary>One row of the history list: the item, its time label, a one-line preview of its input,
/// a hint and an optional tag.</summary>
public sealed class HistoryRow
{
    public HistoryRow(HistoryItem item, string hint, string tag = "")
    {
        Item = item;
        When = Fmt.HistoryWhen(item.At);
        // Splitting on null breaks on any whitespace and drops empty pieces, so newlines and runs
        // of spaces fold into single spaces before the text is cut to 70.
        Preview = FirstCharacters(string.Join(' ', item.Input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)), 70);
        Hint = hint;
        Tag = tag;
        // The two trailing spaces set the tag apart from the text after it; with no tag the prefix
        // is empty.
        TagPrefix = tag.Length > 0 ? tag + "  " : "";
        HasTag = tag.Length > 0;
    }

    public HistoryItem Item { get; }
    public string When { get; }
    public string Preview { get; }
    public string Hint { get; }
    public string Tag { get; }
    public string TagPrefix { get; }
    public bool HasTag { get; }

    /// <summary>The first <paramref name="n"/> user-perceived characters of the text.</summary>
    private static string FirstCharacters(string text, int n)
    {
        // Counting text elements keeps surrogate pairs and combining marks together, so a cut at
        // the limit never splits a character.
        var elements = StringInfo.GetTextElementEnumerator(text);
        var end = 0;
        // A text shorter than n ends the loop early and comes back whole; an empty text gives "".
        for (var count = 0; count < n && elements.MoveNext(); count++)
            end = elements.ElementIndex + elements.GetTextElement().Length;
        // end is the offset just past the last element kept, so this slice holds at most n
        // elements.
        return text[..end];
    }
}
