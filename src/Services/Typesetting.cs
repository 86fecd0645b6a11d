using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelraTia.App.Services;

/// <summary>How the interface sets itself out. One place decides what its text looks like.</summary>
public static class Typesetting
{
    /// <summary>The styles the interface already uses for emphasis: ListRow titles,
    /// DetailRow.Strong, and the dialogs' headings.</summary>
    private static readonly string[] StrongStyles =
    [
        "BodyStrongTextBlockStyle", "SubtitleTextBlockStyle",
        "TitleTextBlockStyle", "TitleLargeTextBlockStyle", "DisplayTextBlockStyle",
    ];

    /// <summary>The weight emphasis is set at: WinUI's semibold where the language's UI font
    /// has one, Bold where it does not.</summary>
    public static Windows.UI.Text.FontWeight StrongWeight => AppLanguage.LacksSemiBold ? FontWeights.Bold : FontWeights.SemiBold;

    /// <summary>Where the language's UI font has no semibold, puts each emphasis style in
    /// the dictionary at Bold, and logs which of them it found.</summary>
    public static void ApplyStrongStyles(ResourceDictionary resources)
    {
        // Where the font has a semibold, the default styles are left untouched and nothing is
        // logged.
        if (!AppLanguage.LacksSemiBold) return;
        var found = new List<string>();
        foreach (var key in StrongStyles)
        {
            var style = FindStyle(resources, key);
            if (style is null) continue;   // not every name is shipped, and newer builds may rename one
            // A new Style, not a mutation: a Style is a distributed resource, applied at
            // parse time, and changing a setter's value does not reach live controls.
            var replacement = new Style(typeof(TextBlock)) { BasedOn = style };
            replacement.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
            // This replaces the entry at the top-level key even when the style was found in a
            // merged dictionary. The top-level entry then shadows the merged one.
            resources[key] = replacement;
            found.Add(key);
        }
        NativeLog.Write($"typesetting: strong text is Bold for {AppLanguage.Current.Code} " +
                        $"(no SemiBold in its UI font): " +
                        $"{(found.Count == 0 ? "NO STYLE FOUND" : string.Join(", ", found))}");
    }

    /// <summary>A style by key, looked into the dictionary's merged ones too — TryGetValue
    /// need not reach into them.</summary>
    private static Style? FindStyle(ResourceDictionary d, string key)
    {
        // The top-level dictionary is checked first, so its own entry wins over any merged one
        // with the same key.
        if (d.TryGetValue(key, out var v) && v is Style own) return own;
        foreach (var m in d.MergedDictionaries)
            if (FindStyle(m, key) is { } s) return s;
        return null;
    }

    /// <summary>What a ContentDialog's Title is set with: the text as it is where the language
    /// has a semibold, and the same text at Bold, wrapped, where it has none.</summary>
    public static object DialogTitle(string text)
    {
        // Returns a plain string where semibold exists, so the dialog keeps its default title
        // template.
        if (!AppLanguage.LacksSemiBold) return text;
        return new TextBlock { Text = text, FontWeight = FontWeights.Bold,
                               TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>The parts of a text box's own chrome whose wording is real text:
    /// the placeholder and the header.</summary>
    private static readonly string[] BoxWordsParts =
        ["PlaceholderTextContentPresenter", "HeaderContentPresenter"];

    /// <summary>Sets a writing box's language to Japanese and puts the app's typesetting
    /// language on the parts of its chrome that show text — the placeholder and the header —
    /// when the box loads and whenever its placeholder changes. Logs once when a loaded box
    /// with a placeholder has no placeholder part.</summary>
    public static void WritingBox(TextBox box)
    {
        // Japanese is set before any handler runs, so the first Apply already sees it.
        box.Language = "ja";                     // fixed: never follows the interface's language
        // logged is captured per box, so each box warns at most once.
        var logged = false;
        box.Loaded += (_, _) => Apply();
        // The work is deferred through the dispatcher, because the placeholder part may not be in
        // the template until after the property change has been processed.
        box.RegisterPropertyChangedCallback(TextBox.PlaceholderTextProperty, (_, _) =>
            box.DispatcherQueue.TryEnqueue(Apply));
        void Apply()
        {
            var found = new List<string>();
            foreach (var name in BoxWordsParts)
            {
                var part = Find(box, name);
                if (part is null) continue;
                part.Language = AppLanguage.TypesettingTag;
                found.Add(name);
            }
            // The warning fires only when the missing part would have mattered: the box is loaded
            // and has placeholder text.
            if (!found.Contains(BoxWordsParts[0]) && !string.IsNullOrEmpty(box.PlaceholderText)
                && box.IsLoaded && !logged)
            {
                logged = true;
                NativeLog.Write($"typesetting: {box.Name} has no {BoxWordsParts[0]}; " +
                                $"its placeholder stays {box.Language}");
            }
        }
    }

    private static FrameworkElement? Find(DependencyObject root, string name)
    {
        // Depth-first and returns the first match, so a nested element with the same name can
        // shadow a later sibling.
        for (int i = 0, n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            var c = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (c is FrameworkElement fe && fe.Name == name) return fe;
            if (Find(c, name) is { } f) return f;
        }
        return null;
    }
}
