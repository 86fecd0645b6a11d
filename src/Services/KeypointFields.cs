using System.Text.Json;

namespace PelraTia.App.Services;

/// <summary>
/// The keypoint fields card: a use's groups and how they turn into the shot
/// description.
///
/// Holds the schema of the shown use and what is filled in, per use. The UI
/// binds its fields to this, so filling schedules a new assemble of the
/// prompt text.
///
/// Two ways of writing the description: FIELDS shows this card and Generate
/// uses the assembled text; FREE shows the bare prompt box and Generate
/// sends the typed text as-is. The field values are kept either way.
/// </summary>
public sealed class KeypointFields
{
    /// <summary>Cancels an assemble still waiting out the debounce.</summary>
    private CancellationTokenSource? _assembleCts;

    /// <summary>Bumped on every schema request, so an older load sees it
    /// was overtaken.</summary>
    private int _schemaGeneration;

    /// <summary>The use the last load asked for.</summary>
    private string? _requestedUse;

    /// <summary>A load is in flight for _requestedUse, so the same use is
    /// asked only once while it runs.</summary>
    private bool _schemaBusy;

    /// <summary>An assemble runs or waits, from the last field edit until
    /// that assemble is done with.</summary>
    private volatile bool _assemblePending;

    /// <summary>Bumped on every started assemble, so only the last assemble
    /// acts.</summary>
    private int _assembleGen;

    /// <summary>The account the loaded kept-values store is of.</summary>
    private string? _storedOwner;

    /// <summary>The store has been read for the signed-in account, so a
    /// repeated status check does not read it again.</summary>
    private bool _storedLoaded;

    /// <summary>Bumped on a change of account, so an answer from before sees
    /// the account changed and does nothing.</summary>
    private int _storeEpoch;

    /// <summary>True while a request for the signed-in account runs.</summary>
    private bool _reading;

    /// <summary>The wait until the entered values are written to the account
    /// once, replaced on every edit.</summary>
    private CancellationTokenSource? _saveCts;

    /// <summary>Bumped on every change of the stored values.</summary>
    private int _valuesGen;
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, string>> _values = new();
    private Way? _way;
    private KpSchema? _schema;
    private string? _useChoice;
    private string _freeText = "";

    /// <summary>The text last put into the box from the fields, to tell the
    /// assembled text from loose text.</summary>
    private string _mirrored = "";
    private string _offerText = "";

    /// <summary>The assembled text left in the box on the switch to free.</summary>
    private string _lastConverted = "";
    private KpAssembled? _assembled;

    /// <summary>A set's recorded description is shown.</summary>
    private bool _previewShown;

    /// <summary>The assembled text was left in the box on the switch to
    /// free, with a note.</summary>
    private bool _convertedNote;
    private bool _externalShown;

    /// <summary>Reads the fields of a use; null where that fails.</summary>
    public Func<string, Task<KpSchema?>> FetchSchema
    {
        get;
        set;
    } = _ => Task.FromResult<KpSchema?>(null);

    /// <summary>Puts the text together from a use's field values; null when
    /// that does not work, where the text stays as it was.</summary>
    public Func<string, IReadOnlyDictionary<string, string>, Task<KpAssembled?>> Assemble
    {
        get;
        set;
    } = (_, _) => Task.FromResult<KpAssembled?>(null);

    /// <summary>Whether the cloud mode is on.</summary>
    public Func<bool> IsCloud
    {
        get;
        set;
    } = () => false;

    /// <summary>Whether the keypoint extraction form is shown.</summary>
    public Func<bool> IsKeypointForm
    {
        get;
        set;
    } = () => false;

    /// <summary>The use of the style picked, or null. An explicit use choice
    /// overrides it for the fields shown.</summary>
    public Func<string?> StyleUse
    {
        get;
        set;
    } = () => null;

    /// <summary>The form's current text, read.</summary>
    public Func<string> CurrentInput
    {
        get;
        set;
    } = () => "";

    /// <summary>The form's text, set - what is shown and what Generate
    /// reads.</summary>
    public Action<string> SetInput
    {
        get;
        set;
    } = _ => { };

    /// <summary>The saved way, read - fields come first where it was never
    /// set.</summary>
    public Func<string?> LoadWay
    {
        get;
        set;
    } = () => null;

    /// <summary>The way, saved as the writer's choice.</summary>
    public Action<string> SaveWay
    {
        get;
        set;
    } = _ => { };

    /// <summary>The pause after the last edit before the text is put
    /// together.</summary>
    public TimeSpan Debounce
    {
        get;
        set;
    } = TimeSpan.FromMilliseconds(250);

    /// <summary>The account's kept values, read once for the signed-in
    /// account.</summary>
    public Func<Task<KpStoredValues?>> FetchStored
    {
        get;
        set;
    } = () => Task.FromResult<KpStoredValues?>(null);

    /// <summary>Writes the values for the account, returning the response
    /// code.</summary>
    public Func<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>, string, Task<int>> SaveStored
    {
        get;
        set;
    } = (_, _) => Task.FromResult(0);

    /// <summary>How long after the last edit the values are written into the
    /// account.</summary>
    public TimeSpan SaveDebounce
    {
        get;
        set;
    } = TimeSpan.FromMilliseconds(500);

    /// <summary>The wait before one more try after a busy answer.</summary>
    public TimeSpan SaveRetry
    {
        get;
        set;
    } = TimeSpan.FromSeconds(1);

    public event Action? Changed;

    public KpSchema? Schema { get { lock (_gate) return _schema; } }
    public KpAssembled? Assembled { get { lock (_gate) return _assembled; } }
    public string? UseChoice => _useChoice;
    public bool PreviewShown => _previewShown;

    /// <summary>The assembled text was left in the box on the switch to
    /// free; a field edit ends the note.</summary>
    public bool ConvertedNote => _convertedNote;
    public bool ReplaceOffered { get; private set; }

    /// <summary>True while an edit has not been put into the text yet.</summary>
    public bool AssemblePending => _assemblePending;

    /// <summary>True once the account's kept values were read for the
    /// signed-in account, in this store's life.</summary>
    public bool StoredLoaded
    {
        get { lock (_gate) return _storedLoaded; }
    }

    /// <summary>The account the values were read for, while one is shown.</summary>
    public string? StoredOwner
    {
        get { lock (_gate) return _storedOwner; }
    }

    /// <summary>A counter moved on every change of the stored values.</summary>
    public int ValuesGeneration => Volatile.Read(ref _valuesGen);

    public Way CurrentWay
    {
        get
        {
            // loose text shows the free way without changing the saved one
            if (_externalShown) return Way.Free;
            // The saved way is read once and cached; anything other than "free" counts as fields.
            _way ??= LoadWay() == "free" ? Way.Free : Way.Fields;
            return _way.Value;
        }
    }

    /// <summary>True with a schema loaded in the cloud mode.</summary>
    public bool Available => Schema != null && IsCloud();

    /// <summary>True in the cloud mode with a schema, on a keypoint
    /// extraction form and on the fields way.</summary>
    public bool ShowsFields => Available && CurrentWay == Way.Fields && IsKeypointForm();

    /// <summary>The schema's use, else the chosen one, else the style's,
    /// else general.</summary>
    public string ShownUse => Schema?.Use ?? _useChoice ?? StyleUse() ?? "general";

    public string ValueOf(string use, string fieldId)
    {
        lock (_gate) return _values.TryGetValue(use, out var m) && m.TryGetValue(fieldId, out var v) ? v : "";
    }

    /// <summary>A copy of the shown use's field values - values of other
    /// uses are not sent.</summary>
    public IReadOnlyDictionary<string, string> ValuesOfShownUse()
    {
        lock (_gate)
            return _values.TryGetValue(ShownUse, out var m)
                ? new Dictionary<string, string>(m) : new Dictionary<string, string>();
    }

    public int FilledCount => ValuesOfShownUse().Values.Count(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>A field's text changed, from the UI. Schedules a re-assemble
    /// and a save, and marks the text as no longer the conversion result.</summary>
    public void SetValue(string fieldId, string value)
    {
        lock (_gate)
        {
            var use = ShownUse;
            if (!_values.TryGetValue(use, out var m)) _values[use] = m = new Dictionary<string, string>();
            // An unchanged value, or an empty value for a field never set, changes nothing, so no
            // assemble or save is scheduled for it.
            if (m.TryGetValue(fieldId, out var exist) && exist == value) return;
            // An empty value for a field never set adds no entry.
            if (!m.ContainsKey(fieldId) && value.Length == 0) return;
            m[fieldId] = value;
        }
        if (_convertedNote) { _convertedNote = false; Changed?.Invoke(); }
        ScheduleAssemble();
        ScheduleSave();
    }

    /// <summary>The filled groups of all uses, for saving.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ValuesSnapshot()
    {
        lock (_gate) return _values.ToDictionary(u => u.Key, u => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(u.Value));
    }

    private static bool Filled(Dictionary<string, Dictionary<string, string>> values)
        => values.Values.Any(m => m.Values.Any(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>
    /// Asks for the signed-in account's kept values. One request per
    /// signed-in account does for the store's life, a sign-out starts over;
    /// whatever was already entered in a field is not replaced. Values
    /// already entered are then saved for the account.
    /// </summary>
    public async Task ReadStored()
    {
        int epoch;
        lock (_gate)
        {
            // One read at a time, and none again once loaded, until ForgetAccount resets
            // _storedLoaded.
            if (_storedLoaded || _reading || !IsCloud()) return;
            _reading = true;
            epoch = _storeEpoch;
        }
        try
        {
            KpStoredValues? page = null;
            try { page = await FetchStored(); }
            catch (Exception ex) { NativeLog.Write("keypoints: the kept values could not be read (" + ex.GetType().Name + ")"); }
            bool hadValues;
            lock (_gate)
            {
                // An answer that is missing, still loading, ownerless or from before an account
                // change leaves the store unloaded, so a later status check asks again.
                if (page == null || epoch != _storeEpoch || page.AccountLoading || page.Owner == null) return;
                hadValues = Filled(_values);
                foreach (var (use, fields) in page.Values)
                {
                    if (!_values.TryGetValue(use, out var m)) _values[use] = m = new Dictionary<string, string>();
                    foreach (var (id, value) in fields)
                        if (!m.TryGetValue(id, out var exist) || string.IsNullOrWhiteSpace(exist))
                            m[id] = value; // text already entered wins
                }
                _storedOwner = page.Owner;
                _storedLoaded = true;
                Interlocked.Increment(ref _valuesGen);
            }
            NativeLog.Write("keypoints: kept values read for the account (" + page.Values.Count
                + " uses)");
            // The box is refilled only when it is empty or still holds the last assembled text, so
            // loose text typed by the writer is not overwritten by the read.
            if (string.IsNullOrWhiteSpace(CurrentInput()) || CurrentInput() == _mirrored)
                ScheduleAssemble();
            // Values typed before the read came in exist only locally until now, so they are
            // written back merged with the kept ones.
            if (hadValues) ScheduleSave();
            Changed?.Invoke();
        }
        finally { lock (_gate) _reading = false; }
    }

    /// <summary>
    /// Writes the entered values into the account a pause after the last
    /// edit.
    /// </summary>
    public void ScheduleSave()
    {
        CancellationTokenSource cts;
        int epoch;
        lock (_gate)
        {
            // Nothing is written before the account's kept values were read, so an early save
            // cannot overwrite them with a partial set.
            if (!_storedLoaded) return;
            _saveCts?.Cancel();
            _saveCts = cts = new CancellationTokenSource();
            epoch = _storeEpoch;
        }
        var wait = SaveDebounce;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(wait, cts.Token); }
            catch (OperationCanceledException) { return; }
            await SaveNow(epoch);
        });
    }

    /// <summary>
    /// Writes the entered values into the account's kept values. forEpoch
    /// ties a delayed save to the store life it was made under: when the
    /// account changed since, the answer is not acted on. Returns the
    /// response code, 0 when the store was not loaded.
    /// </summary>
    public async Task<int> SaveNow(int? forEpoch = null)
    {
        int epoch;
        string? owner;
        lock (_gate)
        {
            _saveCts?.Cancel();
            // Cancels a waiting save or retry first, since this run writes the current snapshot
            // anyway.
            if (!_storedLoaded) return 0;
            owner = _storedOwner;
            epoch = forEpoch ?? _storeEpoch;
        }
        int code = 0;
        try { code = await SaveStored(ValuesSnapshot(), owner); }
        catch (Exception ex) { NativeLog.Write("keypoints: the values could not be kept (" + ex.GetType().Name + ")"); }
        // Only the store life this save was made under may act on the answer, so a 409 or 503 that
        // comes back after an account change neither forgets the new account nor schedules a retry
        // for it.
        lock (_gate) { if (epoch != _storeEpoch) return code; }
        // A 409 drops everything held for the account, the same as a sign-out, so the next status
        // check reads the kept values afresh.
        if (code == 409) ForgetAccount();
        else if (code == 503)
        {
            // One more try after a pause; it ends early on a cancel or when
            // the account changed.
            CancellationTokenSource cts;
            // The retry token replaces _saveCts, so a new edit's ScheduleSave or a ForgetAccount
            // cancels the retry too; only one retry is made per 503, since a second 503 starts the
            // same path again.
            lock (_gate) _saveCts = cts = new CancellationTokenSource();
            var wait = SaveRetry;
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(wait, cts.Token); }
                catch (OperationCanceledException) { return; }
                lock (_gate) { if (epoch != _storeEpoch) return; }
                await SaveNow(epoch);
            });
        }
        return code;
    }

    /// <summary>
    /// The signed-in account changed - sign-out or sign into another. What
    /// was read and entered earlier is dropped.
    /// </summary>
    public void ForgetAccount()
    {
        lock (_gate)
        {
            _storeEpoch++;
            // the save that is still waiting to run belongs to the old
            // account
            _saveCts?.Cancel();
            _saveCts = null;
            _storedOwner = null;
            _storedLoaded = false;
            _values.Clear();
            _assembled = null;
            Interlocked.Increment(ref _valuesGen);
        }
        _previewShown = false;
        _convertedNote = false;
        // The use choice is dropped with the account, which also reloads the schema for the
        // style's use.
        if (_useChoice != null) ChooseUse(null);
        ScheduleAssemble();
        Changed?.Invoke();
    }

    /// <summary>
    /// The account's values were cleared - the form starts over, the store
    /// stays loaded for the account.
    /// </summary>
    public void StoredCleared()
    {
        lock (_gate)
        {
            _saveCts?.Cancel();
            _saveCts = null;
            _values.Clear();
            _assembled = null;
            Interlocked.Increment(ref _valuesGen);
        }
        _convertedNote = false;
        ScheduleAssemble();
        Changed?.Invoke();
    }

    /// <summary>
    /// A use card picked, or General (null) - shows the fields of that use.
    /// </summary>
    public void ChooseUse(string? use)
    {
        if (use == _useChoice) return;
        _useChoice = use;
        _ = RefreshSchema(force: true);
        Changed?.Invoke();
    }

    /// <summary>A set's recorded description shown, back to the style's own
    /// fields on false.</summary>
    public void SetPreviewShown(bool shown)
    {
        if (_previewShown == shown) return;
        _previewShown = shown;
        Changed?.Invoke();
    }

    /// <summary>
    /// Status check done - off-cloud drops the schema, on-cloud fetches a
    /// schema that may not have been there.
    /// </summary>
    public void StatusChanged()
    {
        if (!IsCloud())
        {
            lock (_gate) { if (_schema == null) return; _schema = null; }
            Changed?.Invoke();
            return;
        }
        _ = RefreshSchema(false);
    }

    /// <summary>
    /// The use whose fields are wanted - the use card's, else the picked
    /// style's; null for General.
    /// </summary>
    private string? WantedUse() => _useChoice ?? StyleUse();

    /// <summary>
    /// Loads the fields of the wanted use. No load asks again while one for
    /// the same use runs, and a newer load overtakes an older one.
    /// </summary>
    public async Task RefreshSchema(bool force)
    {
        if (!IsCloud()) return;
        var want = WantedUse();
        int gen;
        lock (_gate)
        {
            // Without force, a load is skipped when one for the same use already runs, or when the
            // loaded schema already matches: for General (null) that means the schema has no style
            // use or shows exactly the style's use.
            if (!force && (_schemaBusy && _requestedUse == want
                || !_schemaBusy && _schema != null &&
                    (want == null ? _schema.CurrentUse == null
                     || _schema.Use == _schema.CurrentUse : _schema.Use == want)))
                return;
            _requestedUse = want;
            _schemaBusy = true;
            gen = ++_schemaGeneration;
        }
        KpSchema? got = null;
        try { got = await FetchSchema(want); }
        catch (Exception ex) { NativeLog.Write("keypoints: the schema could not be read (" + ex.GetType().Name + ")"); }
        bool changed;
        lock (_gate)
        {
            // A newer request bumped the generation, so this answer is stale and also leaves
            // _schemaBusy to the newer load.
            if (gen != _schemaGeneration) return;
            _schemaBusy = false;
            // A null answer replaces a loaded schema too, so a failed load clears the fields;
            // SameAs keeps an unchanged answer from raising Changed and a new assemble.
            changed = !(got == null ? _schema == null : got.SameAs(_schema));
            if (changed) _schema = got;
        }
        if (!changed) return;
        if (got != null)
            NativeLog.Write($"keypoints: fields for {got.Use} ({got.Fields.Count}), the style's use {got.CurrentUse ?? "-"}");
        Changed?.Invoke();
        ScheduleAssemble();
    }

    /// <summary>
    /// Schedules a re-assemble after the debounce.
    /// </summary>
    public void ScheduleAssemble()
    {
        // Off the fields view nothing is scheduled, so _assemblePending stays as it was.
        if (!ShowsFields) return;
        _assemblePending = true;
        CancellationTokenSource cts;
        lock (_gate) { _assembleCts?.Cancel(); _assembleCts = cts = new CancellationTokenSource(); }
        var wait = Debounce;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(wait, cts.Token); } catch (OperationCanceledException) { return; }
            await AssembleNow();
        });
    }

    /// <summary>
    /// Assembles now and waits for it; a run that overtakes it keeps the text.
    /// True once acted, false on a failed assemble - the text is left as is
    /// then.
    /// </summary>
    public async Task<bool> AssembleNow()
    {
        lock (_gate) _assembleCts?.Cancel();
        // The generation is taken before the await, so any assemble started later makes this one
        // return without touching the text or the pending flag.
        var gen = Interlocked.Increment(ref _assembleGen);
        var schema = Schema;
        if (!ShowsFields || schema == null) { _assemblePending = false; return true; }
        var use = schema.Use;
        var values = ValuesOfShownUse();
        KpAssembled? result = null;
        try { result = await Assemble(use, values); }
        catch (Exception ex) { NativeLog.Write("keypoints: the text could not be put together (" + ex.GetType().Name + ")"); }
        // A newer assemble has taken over the pending state.
        if (gen != Volatile.Read(ref _assembleGen)) return true;
        _assemblePending = false;
        // A failed assemble clears the pending flag but leaves the box and _assembled as they
        // were.
        if (result == null) return false;
        // the use may have been switched away while this run was in flight
        if (!ShowsFields || ShownUse != use) return true;
        lock (_gate) _assembled = result;
        // The box holds the text, which is what Generate reads.
        if (CurrentInput() != result.Text) SetInput(result.Text);
        // _mirrored is what FormChanged compares against to tell the assembled text from loose
        // text, so it is set even when the box already held the same text.
        _mirrored = result.Text;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The text box changed while the fields show. Loose text that is not
    /// the assembled text shows the free way; otherwise a normal assemble.
    /// </summary>
    public void FormChanged()
    {
        if (!IsCloud() || Schema == null || CurrentWay != Way.Fields || !IsKeypointForm()) return;
        var t = CurrentInput();
        // Any non-blank text other than the last assembled one counts as loose text; an empty box
        // or the mirrored text only re-assembles.
        if (!string.IsNullOrWhiteSpace(t) && t != _mirrored) { ShowFreeForExternalText(); return; }
        ScheduleAssemble();
    }

    private void SetWay(Way way)
    {
        if (_way == way) return;
        _way = way;
        SaveWay(way == Way.Free ? "free" : "fields");
        NativeLog.Write("keypoints: way -> " + (way == Way.Free ? "free" : "fields"));
    }

    /// <summary>
    /// Switch to the free way; a still pending assemble is put together
    /// first.
    /// </summary>
    public void GoFree()
    {
        if (CurrentWay != Way.Fields) return;
        // A pending edit is assembled first, so the text carried into the free way is not one edit
        // behind.
        if (_assemblePending) { _ = FlushThenGoFree(); return; }
        FinishGoFree(CurrentInput());
    }

    private async Task FlushThenGoFree()
    {
        await AssembleNow();
        // Falls back to the box text when the assemble gave nothing.
        FinishGoFree(Assembled?.Text ?? CurrentInput());
    }

    private void FinishGoFree(string text)
    {
        // A switch or loose text that came in during the flush already left the fields way, and
        // this late finish then does nothing.
        if (CurrentWay != Way.Fields) return; // any other change overtook it
        SetWay(Way.Free);
        var kept = !string.IsNullOrWhiteSpace(_freeText);
        // Kept free text always comes back into the box; when assembled text also exists it is
        // offered as a replacement, and without kept free text the assembled text stays in the box
        // with a note.
        if (string.IsNullOrWhiteSpace(text))
        {
            if (kept) SetInput(_freeText);
        }
        else if (kept)
        {
            SetInput(_freeText);
            _offerText = text;
            ReplaceOffered = true;
        }
        else
        {
            _convertedNote = true;
            _lastConverted = text;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Puts the assembled text into the box while only the kept free text
    /// is shown, from the controls card's button.
    /// </summary>
    public void ReplaceWithAssembled()
    {
        if (!ReplaceOffered) return;
        SetInput(_offerText);
        _lastConverted = _offerText;
        ReplaceOffered = false;
        _convertedNote = true;
        _offerText = "";
        Changed?.Invoke();
    }

    public void GoFields()
    {
        if (CurrentWay != Way.Free) return;
        var current = CurrentInput();
        // Text that is still exactly the converted assembled text is not kept as free text, so
        // switching back later does not offer it as the writer's own.
        _freeText = current == _lastConverted ? "" : current;
        _convertedNote = false;
        ReplaceOffered = false;
        _offerText = "";
        _externalShown = false;
        SetWay(Way.Fields);
        _ = RefreshSchema(false);
        // nothing entered in the shown use's fields - clear the text, so
        // Generate stays off
        if (ValuesOfShownUse().Values.All(string.IsNullOrWhiteSpace))
        {
            SetInput("");
            _mirrored = "";
            lock (_gate) _assembled = null;
        }
        else ScheduleAssemble();
        Changed?.Invoke();
    }

    internal void SetWayForShots(Way way)
    {
        // Leave the writer's saved choice alone; the replaced SaveWay stays for the rest of this
        // instance's life.
        SaveWay = _ => { }; // leave the writer's saved choice alone
        _way = way;
        _externalShown = false;
        ReplaceOffered = false;
        _offerText = "";
        _lastConverted = "";
        _freeText = "";
        Changed?.Invoke();
    }

    /// <summary>
    /// The box took loose text while the fields show - not the writer's
    /// switch to free. The text becomes the shown description.
    /// </summary>
    public void ShowFreeForExternalText()
    {
        _convertedNote = false;
        ReplaceOffered = false;
        _offerText = "";
        _externalShown = true;
        Changed?.Invoke();
    }

    public enum Way
    {
        Fields = 0,
        Free = 1,
    }
}
