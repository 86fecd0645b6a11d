/*
 * Holds the observable state behind the window: the connection, server status, input box, writing
 * language and form, length limits, and long-run and stopped-run state. Its constructor wires
 * sign-in, training, onboarding and keypoint fields to the backend through delegates that read
 * _backend at call time, so they follow reconnects. The input, language and form setters raise
 * their dependent properties and restart a delayed split-plan request whose answer becomes the
 * note under the box. StartAfterSplitQuestion asks the server and, for long runs, the person
 * before a run starts. After a split run stops, NoteStopped records its counts and
 * ScheduleStoppedRefetch keeps rereading the job while SplitRules says to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PelraTia.App.Services;

/// <summary>The observable aggregate: server status, input field state,
/// and the job being tracked. Polling and the local server run off the UI
/// thread and hand their results across.</summary>
public sealed partial class AppModel : INotifyPropertyChanged
{
    public const int MinChars = 50;
    public const int MaxChars = 30000;

    /// <summary>
    /// Set by StartOn; until then Post runs all work inline.
    /// </summary>
    private Func<bool>? _onUi;
    private Func<Action, bool>? _enqueue;
    /// <summary>
    /// The live connection. Loops and posted callbacks compare against it by reference, so
    /// replacing it ends work tied to the old one.
    /// </summary>
    private Backend? _backend;
    /// <summary>
    /// Cancels the poll of the job on screen; replaced for every new job.
    /// </summary>
    private CancellationTokenSource? _resultPoll;
    private CancellationTokenSource? _overrideTimer;
    private CancellationTokenSource? _copiedTimer;
    private CancellationTokenSource? _editedNoteTimer;
    /// <summary>
    /// Status failures in a row; the fifth sets the fatal key, and a success resets it.
    /// </summary>
    private int _failStreak;
    /// <summary>
    /// Set when a hotkey started the current run, so its end is reported through
    /// OnHotkeyJobFinished once.
    /// </summary>
    private bool _hotkeyJobActive;
    private LocalServer? _local;
    private bool _shuttingDown;
    private AppTab _tab;
    private GuideRules.AnotherUse _anotherUseSeen;
    private bool _purchaseMenuSeen;
    private StatusSnapshot? _status;
    private string? _fatalKey;
    private string? _statusOverrideKey;
    private bool _trainingRunning;
    private bool _configTrainingRunning;
    private string? _noteKey;
    private string? _selftestForm;
    /// <summary>
    /// The last plan that SplitRules says to show, or null.
    /// </summary>
    private SplitPlan? _plan;
    private CancellationTokenSource? _planWait;
    /// <summary>
    /// Bumped per plan request and by DropSplitNote so late replies are ignored.
    /// </summary>
    private int _planSeq;
    private bool _splitChecking;
    /// <summary>
    /// Bumped to abandon a split question in flight.
    /// </summary>
    private int _splitEpoch;
    /// <summary>
    /// Parts done on a stopped run; above zero together with a Canceled result marks the stopped
    /// screen.
    /// </summary>
    private int _stoppedDone;
    private int _stoppedTotal;
    private bool _resumable;
    private string? _stoppedErrorKey;
    private string? _stoppedStop;
    private int? _stoppedWaitMin;
    /// <summary>
    /// Set when the stopped screen came from a history row rather than a live run.
    /// </summary>
    private bool _partialRow;
    private CancellationTokenSource? _stoppedRefetch;
    private ResultKind _result;
    private int _chunk;
    private int _chunks;
    private int? _etaSec;
    private int _regen;
    private double _tookSec;
    private bool _resultIsError;
    private string? _resultErrorKey;
    private bool _resultEdited;
    private bool _showDiff;
    private bool _copied;
    private string? _jobId;
    private bool _working;
    /// <summary>
    /// Bumped by BeginRun so a refusal can tell whether it still belongs to the current run.
    /// </summary>
    private int _runSeq;
    private bool _canceling;
    private bool _isEditing;
    private bool _savingEdit;
    private string? _editErrorKey;
    private bool _editedNoteVisible;
    /// <summary>
    /// The single shutdown task handed to every ShutdownAsync caller, guarded by _shutdownGate.
    /// </summary>
    private Task? _shutdownTask;
    private bool _shutdownNow;
    /// <summary>
    /// Written by the shutdown worker and read through FileQuitWait on other threads.
    /// </summary>
    private volatile bool _shutdownSaving;
    private bool _takingInbox;
    private bool _guideDecided;
    private bool _signedInSeen;
    private bool _reopenOnboarding;
    private bool _restoreWatchPending;
    private bool _loggedTokenStore;
    /// <summary>
    /// Form, units and language of the last run, used by Again and by error and stopped wording.
    /// </summary>
    private string? _runForm;
    private int _runUnits;
    private string? _runLang;
    /// <summary>
    /// Id of the history row put back on screen, used to match its redo counts when history is
    /// reread.
    /// </summary>
    private string? _restoredRowId;
    private int _historyRetries;
    /// <summary>
    /// Bumped on sign-out so history reads started earlier drop their results.
    /// </summary>
    private int _historyEpoch;
    private bool _historyReadForAccount;
    private int _historyLoadingRetries;
    private string? _tryingProfile;
    private bool _startupProblemSaid;
    /// <summary>
    /// Tracks whether the sign-in dialog shows and its episode.
    /// </summary>
    private SignInPresenter _signInPresenter;
    private DateTime? _purchaseOpenedAt;
    private bool _quotaNearClosed;
    private DateTime? _quotaBuyOpenedAt;
    /// <summary>
    /// Set for screenshots; Adopt ignores every snapshot once it is set.
    /// </summary>
    private bool _statusPinned;
    private FilesFlow? _files;
    /// <summary>
    /// Whether a file run holds the sleep guard, so the end of a rewrite does not release it.
    /// </summary>
    private bool _filesHoldSleep;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Backend? Backend => _backend;

    public bool ShowsServerSettings => Config.ShowsServerSettings;

    public bool OwnsServer => _local != null;

    public AppModel() : this(OnbStore.DefaultPath) { }

    /// <summary>
    /// Settable at construction so another guard can replace the system one.
    /// </summary>
    internal SleepGuard Sleep { get; init; } = SleepGuard.System();

    private readonly RestartBudget _restarts = new();

    public AppConfig Config { get; private set; } = new AppConfig();

    /// <summary>Raised on the starting thread once <see cref="Config"/> holds the settings file.</summary>
    public event Action? ConfigRead;

    private Strings _strings = Strings.Placeholder;
    private string _input = "";
    private string _writingLang = "ja";

    /// <summary>Shows the waiting question and returns the answer: true to
    /// start the run.</summary>
    public Func<int, Task<bool>> ConfirmSplit { get; set; } = _ => Task.FromResult(true);

    private string _partial = "";
    private IReadOnlyList<string> _warns = Array.Empty<string>();
    private IReadOnlyList<DiffPair> _resultPairs = Array.Empty<DiffPair>();
    private ObservableCollection<HistoryRow> _history = new();

    public string ResultForm { get; private set; } = "draft";

    private string _editingText = "";
    private readonly object _shutdownGate = new();
    private string _inputBaseline = "";

    /// <summary>
    /// Defaults to declining, so with no dialog wired a trial candidate is never chosen.
    /// </summary>
    public Func<string, string, Task<bool>> ConfirmChoice { get; set; } = (_, _) => Task.FromResult(false);

    public Func<string, bool, Task> ShowNotice { get; set; } = (_, _) => Task.CompletedTask;

    /// <summary>
    /// Defaults to false, so nothing is warmed until the view wires it.
    /// </summary>
    internal Func<bool> RewriteScreenShowing { get; set; } = () => false;

    public AppModel(string onbStorePath)
    {
        // Every collaborator gets a delegate that reads _backend when called, so reconnects need
        // no rewiring.
        SignIn = new SignInFlow(SignInTransport.FromBackend(() => _backend), Post) { OnSignedIn = SignInSucceeded };
        Training = new TrainingMonitor(() => _backend, Post, () => RefreshStatusOnce());
        // Training changes are posted to refresh the training flag and the menu state.
        Training.PropertyChanged += (_, _) => Post(UpdateTrainingRunning);
        Onboarding = new OnboardingModel(() => _backend, () => Strings, Training, new OnbStore(onbStorePath))
        {
            WritingLang = () => WritingLang,
            WaitsForSignIn = WritingScreenWaitsForSignIn,
        };
        Onboarding.PropertyChanged += (_, e) =>
        {
            // Only a guide change, or a reset of all properties, can change the menu.
            if (e.PropertyName is null or nameof(OnboardingModel.Guide)) Post(ObserveAnotherUse);
        };
        Training.PropertyChanged += (_, _) => Post(ObserveAnotherUse);
        Kp = new KeypointFields
        {
            FetchSchema = use =>
            {
                var backend = _backend;
                // With no backend each fetcher returns a completed task holding null.
                if (backend == null) return Task.FromResult<KpSchema>(null!);
                return backend.KpSchemaFor(use);
            },
            Assemble = (use, values) =>
            {
                var backend = _backend;
                if (backend == null) return Task.FromResult<KpAssembled>(null!);
                return backend.KpAssemble(use, values);
            },
            FetchStored = () =>
            {
                var backend = _backend;
                if (backend == null) return Task.FromResult<KpStoredValues>(null!);
                return backend.KpValuesPage();
            },
            SaveStored = (values, owner) =>
            {
                var backend = _backend;
                if (backend == null) return Task.FromResult(0);
                return backend.KpValuesSave(values, owner);
            },
            IsCloud = () => IsCloud,
            IsKeypointForm = () => CurrentForm == "keypoints",
            StyleUse = () => Status?.KpUse,
            CurrentInput = () => Input,
            SetInput = text => Post(() => Input = text),
            LoadWay = () => Config.KeypointMode,
            SaveWay = way =>
            {
                Config.KeypointMode = way;
                try { Config.Save(); }
                catch (Exception ex) { NativeLog.Write($"config: could not be written ({ex.Message})"); }
            },
        };
    }

    public KeypointFields Kp { get; }

    public TrainingMonitor Training { get; }

    public OnboardingModel Onboarding { get; }

    public AppTab Tab
    {
        get => _tab;
        set
        {
            // Switching opens or leaves onboarding, and arriving on Rewrite asks the server to
            // warm.
            if (_tab == value) return;
            var was = _tab;
            _tab = value;
            NativeLog.Write($"tab: {was} -> {value}");
            if (value == AppTab.Onboarding) Onboarding.Open();
            else Onboarding.LeftTab();
            Raise(nameof(Tab));
            if (value == AppTab.Rewrite) WarmForRewriteScreen("tab");
        }
    }

    /// <summary>Opens onboarding: switches to its tab, or reopens it when
    /// the tab is already showing.</summary>
    public void OpenOnboarding()
    {
        if (Tab == AppTab.Onboarding)
        {
            Onboarding.Open();
            return;
        }
        Tab = AppTab.Onboarding;
    }

    /// <summary>Whether the menu offers another use for this account.</summary>
    public GuideRules.AnotherUse AnotherUse =>
        GuideRules.AnotherUseOf(Onboarding.Guide, Training.IsOnItsWay, Onboarding.PerUse);

    private void ObserveAnotherUse()
    {
        // Raises the two menu properties only when their computed value changed since last seen.
        var purchase = ShowsPurchaseMenuItem;
        if (purchase != _purchaseMenuSeen)
        {
            _purchaseMenuSeen = purchase;
            Raise(nameof(ShowsPurchaseMenuItem));
        }
        var another = AnotherUse;
        if (another == _anotherUseSeen) return;
        _anotherUseSeen = another;
        Raise(nameof(AnotherUse));
    }

    /// <summary>Re-reads the account guide for the menu. A person signed
    /// out is asked nothing at all.</summary>
    public void RefreshGuideForMenu()
    {
        if (IsCloud && IsSignedIn) Onboarding.RefreshGuide(false);
    }

    /// <summary>Goes to the onboarding screen and starts a new session there.
    /// Does nothing when another use is not currently offered.</summary>
    public void OpenAnotherUse()
    {
        if (AnotherUse != GuideRules.AnotherUse.On) return;

        if (Tab != AppTab.Onboarding) Tab = AppTab.Onboarding;
        Onboarding.StartNewSession();
    }

    /// <summary>The bundled strings. Replaced wholesale at startup.</summary>
    public Strings Strings
    {
        get => _strings;
        private set => Set(ref _strings, value);
    }

    /// <summary>Looks up a string in the display language.</summary>
    public string T(string key) => Strings.T(key);

    public StatusSnapshot? Status
    {
        get => _status;
        private set
        {
            // Notifies even for the same snapshot, after the sign-in presenter and the keypoint
            // fields have reacted.
            _status = value;
            ObserveAccount();
            Kp?.StatusChanged();
            Raise(nameof(Status));
            Raise(nameof(StatusLine));
            Raise(nameof(IsMock));
            Raise(nameof(CanRewrite));
            RaiseAccountFlags();
        }
    }

    public string? FatalKey
    {
        get => _fatalKey;
        private set { Set(ref _fatalKey, value); Raise(nameof(StatusLine)); RaiseAccountFlags(); }
    }

    public string? StatusOverrideKey
    {
        get => _statusOverrideKey;
        private set { Set(ref _statusOverrideKey, value); Raise(nameof(StatusLine)); RaiseAccountFlags(); }
    }

    public bool IsMock => Status?.Mock ?? false;
    public bool IsReady => Status?.State == "ready";

    /// <summary>
    /// Either source running counts; the setter raises only on a change.
    /// </summary>
    private void UpdateTrainingRunning() => TrainingRunning = Training.IsRunning || _configTrainingRunning;

    /// <summary>True while a retraining runs: either one the training
    /// monitor watches or the one the config remembers.</summary>
    public bool TrainingRunning
    {
        get => _trainingRunning;
        private set => Set(ref _trainingRunning, value);
    }

    /// <summary>The status line is derived: an override, else a fatal key,
    /// else the progress of a long run, else the server's state.</summary>
    public string StatusLine
    {
        get
        {
            // The progress wording with minutes is used only when SplitRules allows an ETA and the
            // copy has that pattern; chunk 2 of 5 fills i=2 and n=5, with the minutes taken from
            // SplitRules.
            if (StatusOverrideKey != null) return T(StatusOverrideKey);
            if (FatalKey != null) return T(FatalKey);
            if (Result == ResultKind.Busy && Chunks > 1)
                return SplitRules.ShowsEta(Chunks, EtaSec)
                    && Strings.Has("progress_chunks_eta_pattern")
                    ? Strings.Fill("progress_chunks_eta_pattern",
                        ("i", Chunk.ToString(CultureInfo.InvariantCulture)),
                        ("n", Chunks.ToString(CultureInfo.InvariantCulture)),
                        ("min", SplitRules.EtaMinutes(EtaSec!.Value)
                            .ToString(CultureInfo.InvariantCulture)))
                    : Strings.Fill("progress_chunks_pattern",
                        ("i", Chunk.ToString(CultureInfo.InvariantCulture)),
                        ("n", Chunks.ToString(CultureInfo.InvariantCulture)));
            var s = Status;
            if (s == null) return T("status_starting");
            switch (s.State)
            {
                // The no-profile error names the writing language when the copy has that pattern.
                case "error" when s.ErrorKey == "status_error_no_profile"
                                  && Strings.Has("status_error_no_style_lang_pattern"):
                    return Strings.Fill("status_error_no_style_lang_pattern", ("lang", T("writing_lang_name_" + WritingLang)));
                case "error": return T(ResumeKey(s.ErrorKey ?? "status_error_generic"));
                case "busy":  return T("status_busy");
                case "ready": return Strings.Fill("status_ready_pattern", ("date", Fmt.StyleDate(s.CkptDate)));
                case "loading":
                    return s.Stage switch
                    {
                        "check_files" => T("status_checking"),
                        "load_model" or "apply_style" => T("status_loading_style"),
                        "warmup" => T("status_warming"),
                        _ => T("status_starting"),
                    };
                default: return T("status_starting");
            }
        }
    }

    /// <summary>The writing surface.</summary>
    public string Input
    {
        get => _input;
        // A real change clears the note from the last run, refreshes count, hint and CanRewrite,
        // and restarts the split-plan wait.
        set { if (Set(ref _input, value)) { if (NoteKey != null) NoteKey = null; Raise(nameof(CountText)); Raise(nameof(HintText)); Raise(nameof(CanRewrite)); RefreshSplitNote(); } }
    }

    /// <summary>What the hint row says instead of its length wording: an
    /// outcome that belongs to the run just made. Cleared by the next run
    /// and by the next change of the box's text.</summary>
    public string? NoteKey
    {
        get => _noteKey;
        private set { Set(ref _noteKey, value); Raise(nameof(HintText)); }
    }

    /// <summary>The writer's language code, what the model is told.</summary>
    public string WritingLang
    {
        get => _writingLang;
        set
        {
            // Unknown codes and unchanged values are ignored. A change is saved to config only
            // when no language is forced and the new one is offered; onboarding and status are
            // then refreshed for it.
            if (!Units.WritingLanguages.Contains(value) || !Set(ref _writingLang, value)) return;
            Strings.WritingLangCode = value;
            NoteKey = null;
            Raise(nameof(Limits));
            Raise(nameof(CountText));
            Raise(nameof(HintText));
            Raise(nameof(CanRewrite));
            NativeLog.Write("writing language: -> " + value);
            RefreshSplitNote();
            if (WritingLanguage.Forced() == null && Units.OfferedWritingLanguages.Contains(value))
            {
                Config.WritingLang = value;
                try { Config.Save(); }
                catch (Exception ex) { NativeLog.Write($"config: could not be written ({ex.Message})"); }
            }
            Onboarding.WritingLanguageChanged(value);
            _ = RefreshStatusOnce();
        }
    }

    // -- input form ---------------------------------------------------------

    /// <summary>The form the writing pane shows at present.</summary>
    public string CurrentForm => InputForm.Resolve(
        _selftestForm ?? InputForm.Forced(), OffersInputForm, ChosenInputForm, Status?.Form);

    public bool OffersInputForm => Status?.FormSwitch ?? false;

    /// <summary>The form the person has switched to, as kept in the config.
    /// null when none has been switched to, also for any value that no
    /// longer names one of the forms.</summary>
    public string? ChosenInputForm
    {
        get
        {
            // A saved value that no longer names a form reads as null.
            var v = Config.InputFormChoice;
            return v != null && InputForm.Forms.Contains(v) ? v : null;
        }
        set
        {
            // Null, unknown and unchanged values are ignored; a change is saved, clears the note
            // and warms the Rewrite screen.
            if (value == null || !InputForm.Forms.Contains(value) || value == ChosenInputForm) return;
            Config.InputFormChoice = value;
            try { Config.Save(); }
            catch (Exception ex) { NativeLog.Write($"config: could not be written ({ex.Message})"); }
            NativeLog.Write("input form: -> " + value);
            NoteKey = null;
            RaiseFormFlags();
            Kp.FormChanged();
            WarmForRewriteScreen("form");
        }
    }

    /// <summary>A copy key for the given form (default: the current pane).</summary>
    public string FormKey(string key, string? form = null)
    {
        // The not-entitled key skips the form variants and goes through ResumeKey instead.
        if (key == "status_error_not_entitled") return ResumeKey(key);
        return InputForm.CopyKey(key, form ?? CurrentForm, Strings.Has);
    }

    private void RaiseFormFlags()
    {
        Raise(nameof(CurrentForm));
        Raise(nameof(HintText));
        Raise(nameof(CanRewrite));
        Raise(nameof(PlaceholderText));
        Raise(nameof(WritingLangNoteText));
        RefreshSplitNote();
    }

    public string PlaceholderText => T(FormKey("input_placeholder"));

    /// <summary>Whether the display language differs from the writing language.</summary>
    public bool ShowsWritingLangNote => AppLanguage.Current.Code != WritingLang;

    public string WritingLangNoteText => T(FormKey("input_writing_lang_note"));

    /// <summary>The active writing language's limit and wording: the
    /// server's table while it names the same language, else the client
    /// fallback.</summary>
    public UnitsTable Limits
    {
        get
        {
            // The server's table is used only while it is for the writing language; otherwise the
            // client fallback for that language applies.
            var table = Status?.UnitTable;
            if (table is null || table.Lang != WritingLang) return UnitsTable.Fallback(WritingLang);
            return table;
        }
    }

    /// <summary>A text measured in its own language's unit.</summary>
    public int Measure(string text) => Units.Count(text, WritingLang);

    public int InputLength => Measure(Input);

    public string CountText
        => Strings.Fill(Units.Key("input_count_pattern", Limits.Unit),
            ("n", Fmt.Count(InputLength)));

    /// <summary>A copy key with its length wording altered for the unit of
    /// the writing language.</summary>
    public string UnitKey(string key) => key == "input_too_long" ? Units.Key(key, Limits.Unit) : key;

    /// <summary>The keypoint builder's verdict when the keypoint fields are
    /// the writing; null otherwise.</summary>
    private string? FieldsVerdict
        => Kp.ShowsFields ? Kp.Assembled?.Error : null;

    /// <summary>Which length wording the hint row should say about the
    /// present input, or null.</summary>
    public string? LengthHintKey
    {
        get
        {
            // Keypoint verdicts win. Over the max is always too long, but below the min counts
            // only when n > 0, so an empty box shows no hint; with a range of 50..30000, 10 units
            // is too short and 0 says nothing.
            if (FieldsVerdict == "too_short") return "input_too_short";
            if (FieldsVerdict == "too_long") return UnitKey("input_too_long");
            var n = InputLength;
            var (min, max) = Limits.RewriteRange(CurrentForm);
            if (n > max) return UnitKey("input_too_long");
            if (n > 0 && n < min) return "input_too_short";
            return null;
        }
    }

    public string HintText
    {
        get
        {
            // A note from the last run takes the place of the length wording.
            var key = NoteKey ?? LengthHintKey;
            return key == null ? "" : T(FormKey(key));
        }
    }

    // -- long inputs --------------------------------------------------------

    /// <summary>The server's estimate for the present box, as a note below it.</summary>
    public string SplitNoteText
        => _plan is { } p && SplitRules.ShowsNote(p)
            ? Strings.Fill(FormKey("split_note_pattern"),
                ("min", SplitRules.PlanMinutes(p)
                    .ToString(CultureInfo.InvariantCulture)))
            : "";

    private void SetPlan(SplitPlan? plan)
    {
        // Raises the note only when the plan actually changed.
        if (Equals(_plan, plan)) return;
        _plan = plan;
        Raise(nameof(SplitNoteText));
    }

    private void RefreshSplitNote()
    {
        var n = InputLength;
        var backend = _backend;
        // The note is dropped when there is no backend, when unattended, when the length is not
        // worth asking about, or when it is already over the limit.
        if (backend == null || Unattended || !SplitRules.AsksPlan(n) || n > Limits.RewriteRange(CurrentForm).Item2)
        {
            DropSplitNote();
            return;
        }
        _planWait?.Cancel();
        var wait = new CancellationTokenSource();
        _planWait = wait;
        var seq = ++_planSeq;
        var lang = WritingLang;
        var form = CurrentForm;
        _ = Task.Run(async () =>
        {
            // A newer call cancels this wait, so typing sends a request only after the quiet
            // period.
            try { await Task.Delay(SplitRules.QuietMs, wait.Token); }
            catch (OperationCanceledException) { return; }
            SplitPlan? plan = null;
            // A failed request leaves the plan null, which hides the note.
            try { plan = await backend.RewritePlan(n, lang, form); }
            catch { }
            Post(() =>
            {
                // A reply is applied only if it is still the latest request for the same backend.
                if (wait.IsCancellationRequested || seq != _planSeq || !ReferenceEquals(_backend, backend)) return;
                SetPlan(SplitRules.ShowsNote(plan) ? plan : null);
            });
        });
    }

    private void DropSplitNote()
    {
        _planWait?.Cancel();
        _planSeq++;
        SetPlan(null);
    }

    /// <summary>Set while the size of a long run is being asked about.</summary>
    public bool SplitChecking
    {
        get => _splitChecking;
        private set
        {
            if (Set(ref _splitChecking, value)) { Raise(nameof(CanRewrite)); RaiseResultFlags(); }
        }
    }

    /// <summary>A failed ask is answered with no plan, so a refused check
    /// never holds a run back.</summary>
    private static async Task<SplitPlan?> AskPlan(Backend backend, int units, string lang, string form)
    {
        // A failed plan read returns null, which lets the run start.
        try { return await backend.RewritePlan(units, lang, form); }
        catch (Exception ex)
        {
            NativeLog.Write($"split: no plan ({ex.GetType().Name}); nothing is asked");
            return null;
        }
    }

    /// <summary>Runs a UI-touching body on the model's UI context from a
    /// background thread, waiting for the whole of it.</summary>
    private Task<TResult> OnUi<TResult>(Func<Task<TResult>> ask)
    {
        // The posted body completes the task itself; continuations run asynchronously so the
        // waiting worker does not resume inline on the UI thread.
        var done = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () =>
        {
            try { done.SetResult(await ask()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    private void StartAfterSplitQuestion(int units, string lang, string form, Action start)
    {
        if (SplitChecking) return;                              // a double press in between
        var backend = _backend;
        // Without a backend, unattended, or for a short input, the run starts at once with no
        // question.
        if (backend == null || Unattended || !SplitRules.AsksPlan(units)) { start(); return; }

        // Set before the worker starts so a second press returns at the check above.
        SplitChecking = true;
        var epoch = _splitEpoch;
        _ = Task.Run(async () =>
        {
            var go = true;
            try
            {
                var plan = await AskPlan(backend, units, lang, form);
                if (SplitRules.Confirms(plan))
                {
                    var minutes = SplitRules.PlanMinutes(plan);
                    NativeLog.Write($"split: asking before a run of about {minutes} min ({plan!.Parts} pieces)");
                    // The dialog runs on the UI thread while this worker waits for the answer.
                    go = await OnUi(() => ConfirmSplit(minutes));
                    NativeLog.Write(go ? "split: the person chose to start" : "split: the person chose not to start");
                }
            }
            catch (Exception ex)
            {
                NativeLog.Write($"split: the question failed ({ex.GetType().Name}); not started");
                // A failed question means no start, unlike a failed plan read, which AskPlan turns
                // into a start.
                go = false;
            }
            Post(() =>
            {
                SplitChecking = false;
                // Starts only if no epoch bump or backend swap happened meanwhile.
                if (go && epoch == _splitEpoch && ReferenceEquals(_backend, backend)) start();
            });
        });
    }

    /// <summary>Puts a long text into the box instead of running it at once
    /// when the server says it would take long. True when it was held.</summary>
    public async Task<bool> HoldForQuestionAsync(string text, int units)
    {
        var backend = _backend;
        // Returns false when the text should run at once, and true when it was put in the box for
        // the window instead; SplitChecking is held during the ask and cleared in finally.
        if (backend == null || Unattended || !SplitRules.AsksPlan(units) || SplitChecking) return false;

        SplitChecking = true;
        var epoch = _splitEpoch;
        try
        {
            // Hotkey texts are always measured as draft.
            var plan = await Task.Run(() => AskPlan(backend, units, WritingLang, "draft"));
            if (!SplitRules.Confirms(plan)) return false;

            var held = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                // Gives up if the account or connection changed during the ask.
                if (epoch != _splitEpoch || !ReferenceEquals(_backend, backend)) { held.SetResult(false); return; }
                PutIntoBox(text, "draft", "split: Alt+C, a long text held for the window");
                held.SetResult(true);
            });
            return await held.Task;
        }
        finally { Post(() => SplitChecking = false); }
    }

    /// <summary>Whether quitting the app should ask first.</summary>
    public bool HasLongRunInFlight => SplitRules.QuitNeedsConfirm(Working, Chunks);
    #region Stopped-run wording

    private void RaiseStopped()
    {
        Raise(nameof(SplitStoppedLine));
        Raise(nameof(StoppedErrorLine));
        Raise(nameof(StoppedRefusalKey));
        Raise(nameof(StopReasonLine));
        RaiseResultFlags();
    }

    private void ForgetSplitState()
    {
        _splitEpoch++;                                     // a question still being asked dies with this
        DropSplitNote();
        StopStoppedRefetch();
        // Only resumability and the stop reason are cleared; the done counts stay, so the kept
        // text remains on screen but cannot resume.
        if (_resumable || _stoppedStop != null)
        {
            _resumable = false;
            _stoppedStop = null;
            _stoppedWaitMin = null;
            RaiseStopped();
        }
    }

    private void ClearStopped()
    {
        StopStoppedRefetch();
        // Also stops any refetch and clears the history-row mark and error key.
        _stoppedDone = _stoppedTotal = 0;
        _resumable = false;
        _stoppedStop = null;
        _stoppedWaitMin = null;
        _partialRow = false;
        _stoppedErrorKey = null;
    }

    /// <summary>Keeps what the stopped run saved and whether it can go on.
    /// Called for a user stop and for a failure alike.</summary>
    private void NoteStopped(JobResult r, string? errorKey)
    {
        // Nothing is kept unless SplitRules shows a stopped screen for this state and done count;
        // a null errorKey means a stop by the person.
        if (!SplitRules.ShowsStopped(errorKey == null ? "canceled" : "error", r.DoneParts)) return;

        _stoppedDone = r.DoneParts!.Value;
        // The total is never below the done count.
        _stoppedTotal = Math.Max(r.PartsTotal ?? 0, _stoppedDone);
        _stoppedStop = SplitRules.StopKind(r.Stop, r.Resumable);
        _stoppedWaitMin = SplitRules.WaitMinutes(_stoppedStop, r.WaitMin);
        // Resume is offered only where SplitRules allows it for the state, done count, server flag
        // and stop kind.
        _resumable = SplitRules.OffersResume(errorKey == null ? "canceled" : "error",
            r.DoneParts, r.Resumable, _stoppedStop);
        _stoppedErrorKey = errorKey;

        RedoLeft = r.RedoLeft;
        RedoMonthUsedUp = r.RedoMonthUsedUp;
        RedoParts = r.RedoParts;

        Raise(nameof(SplitStoppedLine));
        Raise(nameof(StoppedErrorLine));
        Raise(nameof(StoppedRefusalKey));
        Raise(nameof(StopReasonLine));
        RaiseResultFlags();
        // Every noted stop starts the refetch, which rereads the job while SplitRules says to.
        ScheduleStoppedRefetch(SplitRules.StoppedRefetchMs);
    }

    internal bool OnStoppedScreen => Result == ResultKind.Canceled && _stoppedDone > 0;

    public string StopReasonLine
    {
        get
        {
            if (!OnStoppedScreen) return "";
            // The stop reason is filled with minutes when a wait is known, used plain when not,
            // and empty when SplitRules has no key.
            var key = SplitRules.StopReasonKey(_stoppedStop, _stoppedWaitMin);
            return key != null && _stoppedWaitMin is { } m
                ? Strings.Fill(key, ("minutes", m.ToString(CultureInfo.InvariantCulture)))
                : key != null ? T(key) : "";
        }
    }

    private void StopStoppedRefetch()
    {
        _stoppedRefetch?.Cancel();
        _stoppedRefetch = null;
    }

    private bool StoppedRefetchLive
        => OnStoppedScreen && JobId != null && _backend != null && SplitRules.RefetchesWhileStopped(_stoppedStop);

    /// <summary>The single place that starts, replaces and stops the
    /// stopped-run refetch.</summary>
    private void ScheduleStoppedRefetch(int delayMs)
    {
        // Each call first cancels the earlier refetch, so at most one is pending.
        StopStoppedRefetch();
        if (!StoppedRefetchLive || _backend is not { } backend || JobId is not { } id) return;

        var cts = new CancellationTokenSource();
        _stoppedRefetch = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMs > 0) await Task.Delay(delayMs, cts.Token);
                var r = await backend.Result(id);
                if (cts.IsCancellationRequested) return;
                Post(() =>
                {
                    // Applies the reply only if this refetch was not replaced and the backend is
                    // unchanged.
                    if (cts.IsCancellationRequested || !ReferenceEquals(_backend, backend)) return;
                    ApplyStoppedAgain(id, r);
                });
            }
            catch (OperationCanceledException) { }
            catch (ApiException) { }
            catch
            {
                Post(() =>
                {
                    if (!cts.IsCancellationRequested && ReferenceEquals(_stoppedRefetch, cts))
                        ScheduleStoppedRefetch(SplitRules.StoppedRefetchMs);
                });
            }
        });
    }

    internal bool StoppedRefetchPending => _stoppedRefetch != null;

    internal void RefetchStoppedNow()
    {
        if (StoppedRefetchLive) ScheduleStoppedRefetch(StoppedNowDelayMs);
    }

    internal bool ApplyStoppedAgain(string id, JobResult r)
    {
        // Only updates the stopped screen of this job while nothing runs and the reply still shows
        // a stopped run; an error reply keeps its unit-adjusted key.
        if (!OnStoppedScreen || Working || JobId != id) return false;
        if (!SplitRules.ShowsStopped(r.State, r.DoneParts)) return false;
        SetResult(ResultKind.Canceled, r.Partial);
        NoteStopped(r, r.State == "error" ? UnitKey(r.ErrorKey ?? "status_error_generic") : null);
        return true;
    }

    public string SplitStoppedLine
    {
        get
        {
            // Fills the form's stopped pattern with the done and total parts, for example 3 of 5.
            if (Result != ResultKind.Canceled || _stoppedDone <= 0) return "";
            return Strings.Fill(FormKey("split_stopped_pattern", _runForm), ("i", _stoppedDone.ToString(CultureInfo.InvariantCulture)),
                                                                ("n", _stoppedTotal.ToString(CultureInfo.InvariantCulture)));
        }
    }
    public string StoppedErrorLine
        => Result == ResultKind.Canceled && _stoppedDone > 0 && _stoppedErrorKey is {} ek ? T(FormKey(ek, _runForm)) : "";

    /// <summary>The copy key of the refusal on a run that stopped; null on a
    /// history row put back as stopped.</summary>
    public string? StoppedRefusalKey
        => Result == ResultKind.Canceled && _stoppedDone > 0 && !_partialRow ? _stoppedErrorKey : null;

    /// <summary>
    /// A history row put back as stopped gets its own note in place of the refusal wording.
    /// </summary>
    public bool IsPartialRowScreen => Result == ResultKind.Canceled && _stoppedDone > 0 && _partialRow;
    public string PartialRowNote => IsPartialRowScreen ? T("history_partial_note") : "";
    /// <summary>Whether Resume can re-run the stopped part. Also refused
    /// while a file run works.</summary>
    public bool CanResume => Result == ResultKind.Canceled && _resumable && !Working && JobId != null && _backend != null
        && !FilesBusy;
    #endregion
}
