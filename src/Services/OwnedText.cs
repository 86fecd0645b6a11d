namespace PelraTia.App.Services;

/// <summary>
/// Write-through ownership of one text box: the box's edits go to the model, and the model's
/// changes come back into the box only when they are not what this object last wrote and no
/// composition is running.
/// </summary>
public sealed class OwnedText
{
    private readonly Func<string> _readBox;
    private readonly Action<string> _writeBox;
    private readonly Func<string> _readModel;
    private readonly Action<string> _writeModel;

    // The text last written or taken over by this object; the model is compared with this.
    private string? _seen;

    /// <summary>
    /// While true, ModelChanged leaves the box and _seen alone, so the input method's half-made
    /// text is not overwritten.
    /// </summary>
    public bool Composing { get; set; }

    public OwnedText(Func<string> readBox, Action<string> writeBox, Func<string> readModel, Action<string> writeModel)
    {
        _readBox = readBox;
        _writeBox = writeBox;
        _readModel = readModel;
        _writeModel = writeModel;
    }

    /// <summary>
    /// Box → model: the box's text, with its newlines normalized, becomes the model's and is
    /// remembered as seen.
    /// </summary>
    public void BoxChanged()
    {
        // Newlines are normalized before comparing and storing, so the box's own line endings
        // never count as a change.
        var t = TextNorm.Newlines(_readBox());
        _seen = t;
        _writeModel(t);
    }

    /// <summary>
    /// Writes the box through to the model only when its text differs from what was last seen.
    /// </summary>
    public void Flush()
    {
        // Skips the write when the box already matches _seen, so flushing repeatedly makes no
        // model writes.
        if (TextNorm.Newlines(_readBox()) == _seen) return;
        BoxChanged();
    }

    /// <summary>
    /// Model → box: a model text that differs from what was last seen is taken over while no
    /// composition is running, and written into the box when the box does not already hold it.
    /// </summary>
    public void ModelChanged()
    {
        var m = _readModel();
        // The model echoing back what this object wrote is ignored, which stops a box → model →
        // box loop.
        if (m == _seen) return;
        if (Composing) return;
        // Taken over as seen even when the box already holds it, so the same model text is not
        // acted on twice.
        _seen = m;
        // Compares against the normalized box text, so a box differing only in newline form is not
        // rewritten and keeps its caret.
        if (TextNorm.Newlines(_readBox()) != m) _writeBox(m);
    }

    /// <summary>Back to a bare box: nothing remembered, nothing composing.</summary>
    public void Reset()
    {
        // Null matches no string, so the next ModelChanged, whatever its text, is taken over
        // unless a composition is running.
        _seen = null;
        Composing = false;
    }
}
