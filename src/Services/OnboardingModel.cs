/*
 * Runs the onboarding tab as a bindable view model. It connects to the backend and resumes a
 * remembered session for the writing language, or starts a fresh one, then takes the writer
 * through choosing a use, choosing a route, writing pieces or uploading texts, and watching the
 * training that follows. Backend session answers go through Adopt, which copies the session fields
 * into properties and derives Phase from use, route and counts. The generation counter _gen goes
 * up whenever the session on screen is put away, and many awaits compare a captured copy against
 * it, or compare the sid they started with, so late answers are dropped. The flags Sending,
 * Importing and MaskBusy keep actions from overlapping; drafts are saved after a delay or at once
 * on leaving; setters raise PropertyChanged through Set only on a real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

public sealed partial class OnboardingModel : INotifyPropertyChanged
	{
		/// <summary>
		/// A refresh that is not forced is skipped while the last guide read is younger than this.
		/// </summary>
		static readonly TimeSpan GuideFresh = TimeSpan.FromSeconds(30);
		/// <summary>
		/// Caps how many account-loading answers Connect accepts before it gives up. They come one
		/// ConnectLoadingWait (one second) apart, so 120 means about two minutes. It is settable
		/// from inside the assembly.
		/// </summary>
		internal static int AccountLoadingTries = 120;
		/// <summary>
		/// Returns null when no backend is at hand; every backend action checks this and returns
		/// early without changing state.
		/// </summary>
		readonly Func<Backend?> _backend;
		readonly Func<Strings> _app;
		readonly TrainingMonitor _training;
		readonly OnbStore _store;
		/// <summary>
		/// Cancels the pending delayed save of the written draft; each keystroke replaces it.
		/// </summary>
		CancellationTokenSource? _draftCts;
		/// <summary>
		/// Cancels the pending delayed save of the paste box, in the same way as _draftCts.
		/// </summary>
		CancellationTokenSource? _pasteCts;
		/// <summary>
		/// Non-null only while the tab is open: StartClock sets it, and LeftTab cancels and clears
		/// it. WritingLanguageChanged uses it to tell whether to reconnect at once.
		/// </summary>
		CancellationTokenSource? _clockCts;
		/// <summary>
		/// The running Connect task. Open and Reconnect do not start a second one while it is not
		/// completed.
		/// </summary>
		Task? _connect;
		bool _consentRefused;

		/// <summary>The message key with which the backend refuses a training for the
		/// missing consent.</summary>
		public const string ConsentRefusalKey = "policy_consent_required";

		/// <summary>
		/// The language _data was fetched for. LoadTasks reuses _data only when it is non-empty and
		/// this matches.
		/// </summary>
		string? _dataLang;
		OnbPhase _phase;
		string? _sid;
		string _use = "";
		int _pieces;
		int _chars;
		int _resumeChars;
		int _target = 2000;
		/// <summary>
		/// Seconds since the Unix epoch; Minutes subtracts it from the current time in seconds.
		/// </summary>
		double _started;
		string _text = "";
		string? _resumeNotice;
		string? _refusalKey;
		bool _sending;
		int _tick;
		string? _route;
		OnbUpload _upload = new OnbUpload();
		int _minAny = 8000;
		bool _importing;
		bool _maskBusy;
		string _pasteText = "";
		GuideInfo? _guide;
		bool _guideChecking;
		/// <summary>
		/// Set on every guide read, answered or not, so the 30-second freshness check also counts
		/// reads that returned nothing.
		/// </summary>
		DateTime? _guideReadAt;
		/// <summary>
		/// Set only when the backend actually returned a guide answer. OffersAnotherUse compares it
		/// with the moment the caller cares about.
		/// </summary>
		DateTime? _guideAnsweredAt;
		/// <summary>
		/// Set when a forced refresh arrives while a read is running; ReadGuide then runs one more
		/// forced read once it finishes.
		/// </summary>
		bool _guideAgain;
		string? _heldBackUse;
		/// <summary>
		/// Generation of the session on screen. ForgetSession and WritingLanguageChanged increment
		/// it, and long operations capture it before awaiting.
		/// </summary>
		int _gen;
		/// <summary>
		/// The last guide read started, so a forced refresh that arrives during a read can await
		/// it.
		/// </summary>
		Task? _guideRun;
		/// <summary>
		/// The session's own answer on whether writing is allowed; null falls back to the unit
		/// table in WriteRouteOpen.
		/// </summary>
		bool? _sessionWriteRoute;
		/// <summary>
		/// The tasks document from OnbTasks. Keys read here are uses, scenes, units, tasks,
		/// tasks_&lt;use&gt;, warmup, warmup_&lt;use&gt;, button and note.
		/// </summary>
		JsonObject _data = new JsonObject();

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Takes the backend and app strings as factories, so each call reads the current backend
		/// and copy rather than a value captured at construction.
		/// </summary>
		public OnboardingModel(Func<Backend?> backend, Func<Strings> app, TrainingMonitor training, OnbStore store)
		{
			_backend = backend;
			_app = app;
			_training = training;
			_store = store;
			// When a watched training ends, the guide is re-read by force without waiting, so the
			// cards follow the new state.
			_training.AfterDone = () => { _ = RefreshGuide(true); };
			// The monitor is given the sids the store remembers for "ja".
			_training.Remembered = () => _store.SidsFor("ja");
		}

		public bool ConsentRefused { get => _consentRefused; private set => Set(ref _consentRefused, value); }

		/// <summary>
		/// Re-reads the guide by force and clears the consent card only when the guide no longer
		/// reports the policy_consent block. A done session whose watched training was refused for
		/// consent then gets its training started again.
		/// </summary>
		public async Task RecheckConsent()
		{
			int gen = _gen;
			await RefreshGuide(true);
			// The session was put away while the guide was read, so nothing here applies to the
			// session now on screen.
			if (gen != _gen) return;
			if (Guide?.Train?.BlockedBy == "policy_consent")
			{
				NativeLog.Write("onb: the consent is still missing; the card stays");
				return;
			}
			ConsentRefused = false;
			if (Sid is { } sid && Phase == OnbPhase.Done && _training.Sid == sid && _training.RefusalKey == ConsentRefusalKey)
				await StartRefusedTraining(sid);
		}

		/// <summary>
		/// Like RecheckConsent, but for any refusal the training monitor holds. It returns unless
		/// this session is done, its training is the one being watched and that training was
		/// refused. A guide card of kind blocked leaves things as they are.
		/// </summary>
		public async Task RecheckRefusal()
		{
			int gen = _gen;
			await RefreshGuide(true);
			if (gen != _gen || Sid is not { } sid || Phase != OnbPhase.Done || _training.Sid != sid || _training.RefusalKey == null) return;
			if (Start is { Kind: "blocked" } card)
			{
				NativeLog.Write("onb: the training is still stopped (" + card.Reason + "); the line stays");
				return;
			}
			await StartRefusedTraining(sid);
		}

		/// <summary>
		/// Starts a training that was refused earlier. A 409 answer is handled like a started run,
		/// and the monitor watches a new run. A consent refusal or any other failure is only
		/// logged, so the refusal line stays on screen.
		/// </summary>
		async Task StartRefusedTraining(string sid)
		{
			if (Sending || _backend() is not { } backend) return;
			int gen = _gen;
			Sending = true;
			try
			{
				await backend.Train(sid, false, false);
				// The monitor is told only if the same session is still on screen after the await.
				if (gen == _gen && Sid == sid)
				{
					_training.WatchNewRun(sid);
					NativeLog.Write("onb: the training of " + sid + " was started after it was refused");
				}
			}
			catch (ApiException e) when (e.Key == ConsentRefusalKey)
			{
				NativeLog.Write("onb: the training of " + sid + " is still refused for the consent");
			}
			catch (ApiException e) when (e.Code == 409)
			{
				if (gen == _gen && Sid == sid) _training.WatchNewRun(sid);
			}
			catch (Exception e)
			{
				NativeLog.Write("onb: the training of " + sid + " could not be started after it was refused: " + Describe(e));
			}
			// Sending is reset only for the same generation. After a put-away, ClearSession has
			// already reset it, and a newer call may own it now.
			if (gen == _gen) Sending = false;
		}

		public OnbPhase Phase { get => _phase; private set => Set(ref _phase, value); }
		public Strings Copy { get => _copy; private set => Set(ref _copy, value); }
		public string? Sid { get => _sid; private set => Set(ref _sid, value); }
		public string Use { get => _use; private set => Set(ref _use, value); }
		public int Pieces { get => _pieces; private set => Set(ref _pieces, value); }

		public int Chars
		{
			get => _chars;
			private set
			{
				// Set before the check below, so the check compares the new count with the count
				// the notice was written for.
				Set(ref _chars, value);
				// A notice left from a resume must not keep standing once the session moves on.
				if (_resumeNotice != null && value != _resumeChars) ResumeNotice = null;
			}
		}

		public int Target { get => _target; private set => Set(ref _target, value); }
		public double Started { get => _started; private set => Set(ref _started, value); }

		public string Text
		{
			get => _text;
			set => Set(ref _text, value);
		}

		/// <summary>What the screen says when a session with pieces was resumed: how much
		/// there is, in the session's unit.</summary>
		public string? ResumeNotice { get => _resumeNotice; private set => Set(ref _resumeNotice, value); }

		public string? RefusalKey
		{
			get => _refusalKey;
			// The account-loading key is never shown: it is turned into the generic error key
			// before it is stored.
			private set => Set(ref _refusalKey, value == "onb_account_loading" ? "status_error_generic" : value);
		}

		public bool Sending { get => _sending; private set => Set(ref _sending, value); }
		public int Tick { get => _tick; private set => Set(ref _tick, value); }

		// Upload route.

		public string? Route { get => _route; private set => Set(ref _route, value); }
		public OnbUpload Upload { get => _upload; private set => Set(ref _upload, value); }

		public int MinAny { get => _minAny; private set => Set(ref _minAny, value); }
		public bool Importing { get => _importing; private set => Set(ref _importing, value); }
		public bool MaskBusy { get => _maskBusy; private set => Set(ref _maskBusy, value); }

		public string PasteText
		{
			get => _pasteText;
			set => Set(ref _pasteText, value);
		}

		public GuideInfo? Guide { get => _guide; private set => Set(ref _guide, value); }
		public bool GuideChecking { get => _guideChecking; private set => Set(ref _guideChecking, value); }

		/// <summary>
		/// The guide card for the start of onboarding, recomputed on each read from Guide and
		/// PerUse. Setters that change the guide raise Start by hand, because it has no backing
		/// field.
		/// </summary>
		public GuideRules.Card Start => GuideRules.CardOf(Guide, null, PerUse);

		// ---- Choosing a use ------------------------------------------------------------------

		/// <summary>True when the backend sent styles for the uses and the copy holds every
		/// use card sentence.</summary>
		public bool PerUse
		{
			get
			{
				// Without styles from the backend there is no per-use guidance, whatever the copy
				// holds.
				if (Guide?.Train?.Styles == null) return false;
				foreach (var key in GuideRules.UseCardKeys) if (!Copy.Has(key)) return false;
				return true;
			}
		}

		/// <summary>The use the last choice was held back on, or null.</summary>
		public string? HeldBackUse { get => _heldBackUse; private set => Set(ref _heldBackUse, value); }

		/// <summary>
		/// Non-null only when per-use guidance is on and a use was held back by Pick.
		/// </summary>
		public GuideRules.UseCard? UseCard => PerUse && HeldBackUse is { } use ? GuideRules.UseCardOf(Guide, use, Lang, null) : null;

		/// <summary>What the held-back badge on a use says, or null when there is nothing to
		/// say: only with per-use guidance and a style the backend sent for the use.</summary>
		public string? HeldBadge(OnbUse use)
		{
			// All four conditions are needed: per-use guidance, a styles table, a style for this
			// use in the session's language, and the badge sentence in the copy.
			if (PerUse && Guide?.Train?.Styles is { } s && s.Has(use.Id, Lang) && Copy.Has("use_badge_held")) return Copy.T("use_badge_held");
			return null;
		}

		public bool StartBlocked => Start.Kind == "blocked";

		public GuideRules.Band Band(bool trainingDone, bool trainingFailed = false) =>
			GuideRules.BandOf(Phase, Route, trainingDone, Guide, trainingFailed);

		public string? BandProgressLine
		{
			get
			{
				// Null means the phase has no band progress. Written progress reuses StatusChars;
				// upload progress fills the upload pattern in the account's unit with counted and
				// needed amounts.
				var progress = GuideRules.BandProgressOf(Phase, Chars, Target, Upload.Counted, Upload.MinAny);
				if (progress == null) return null;
				return progress.Written
					? StatusChars
					: Copy.Fill(Units.Key("guide_progress_upload_pattern", UnitTable.Unit), ("chars", Fmt.Count(progress.Count)), ("need", Fmt.Count(progress.Of)));
			}
		}

		public void ForgetGuide()
		{
			// Returns early when there is nothing to forget, so no needless Start notification is
			// raised.
			if (Guide == null && _guideReadAt == null) return;
			Guide = null;
			_guideReadAt = null;
			_guideAnsweredAt = null;
			Raise(nameof(Start));
		}

		public void ForgetSession()
		{
			// Computed before clearing, so the log line appears only if a session or a pending
			// connect was actually showing.
			bool showed = Sid != null || Phase != OnbPhase.Connecting || _connect is { IsCompleted: false };
			// The draft must be saved before the generation moves and ClearSession resets Sid and
			// Phase, because SaveDraftNow needs both.
			SaveDraftNow();
			_gen++;
			ClearSession();
			if (showed) NativeLog.Write("onb: signed out; the session on screen is put away");
		}

		/// <summary>
		/// Resets every session field to its starting value and returns to Connecting. The
		/// debounces are canceled first, so a pending delayed save cannot write after the reset. It
		/// does not touch _gen, the guide or the clock.
		/// </summary>
		void ClearSession()
		{
			_draftCts?.Cancel();
			_pasteCts?.Cancel();
			_connect = null;
			Sid = null;
			Use = "";
			Pieces = 0;
			Chars = 0;
			Started = 0;
			Text = "";
			Target = 2000;
			MinAny = 8000;
			_sessionWriteRoute = null;
			_variants = [];
			ResumeNotice = null;
			RefusalKey = null;
			Route = null;
			Upload = new OnbUpload();
			UseStored = false;
			Sending = false;
			Importing = false;
			MaskBusy = false;
			PasteText = "";
			ConsentRefused = false;
			ShotsSource = null;
			Phase = OnbPhase.Connecting;
			// A null name tells bindings that every property may have changed, which also covers
			// derived ones such as WayBack and HeadingText.
			Raise(null);
		}

		/// <summary>
		/// Takes a guide answer read elsewhere, only for a signed-in account, and treats it as both
		/// read and answered now.
		/// </summary>
		public void NoteGuide(GuideInfo g)
		{
			if (!g.SignedIn) return;
			Guide = g;
			_guideReadAt = DateTime.UtcNow;
			_guideAnsweredAt = _guideReadAt;
			Raise(nameof(Start));
		}

		/// <summary>
		/// Reads the guide unless a read is running or the last one is fresh. A forced call during
		/// a running read marks one more read and waits for the running one, which performs that
		/// extra read before it completes.
		/// </summary>
		public async Task RefreshGuide(bool force = false)
		{
			if (_backend() is not { } backend) return;
			if (GuideChecking)
			{
				if (force)
				{
					_guideAgain = true;
					if (_guideRun is { } running) await running;
				}
				return;
			}
			// For example, a non-forced call 20 seconds after the last read does nothing, and one
			// 31 seconds after reads again.
			if (!force && _guideReadAt is { } readAt && DateTime.UtcNow - readAt < GuideFresh) return;
			var run = ReadGuide(backend);
			_guideRun = run;
			await run;
		}

		/// <summary>
		/// A null answer keeps the guide already held but still counts as a read; a signed-out
		/// answer clears the guide. An exception from the backend propagates to the caller after
		/// GuideChecking is reset.
		/// </summary>
		async Task ReadGuide(Backend backend)
		{
			GuideChecking = true;
			try
			{
				var answer = await backend.Guide(true);
				if (answer != null)
				{
					Guide = answer.SignedIn ? answer : null;
					_guideAnsweredAt = DateTime.UtcNow;
				}
				_guideReadAt = DateTime.UtcNow;
				Raise(nameof(Start));
				NativeLog.Write($"guide: card={Start}");
			}
			finally
			{
				GuideChecking = false;
			}
			// A forced refresh asked for during this read runs now, after GuideChecking is false,
			// so RefreshGuide does not just mark it again.
			if (_guideAgain)
			{
				_guideAgain = false;
				await RefreshGuide(true);
			}
		}

		/// <summary>
		/// Work that starting another session would throw away: written pieces or typed text, or
		/// uploaded units, files or pasted text.
		/// </summary>
		public bool HasWorkInProgress => Phase switch
		{
			OnbPhase.Write => Pieces > 0 || Text.Trim().Length > 0,
			OnbPhase.Upload => Upload.Units > 0 || Upload.Files.Count > 0 || PasteText.Trim().Length > 0,
			_ => false,
		};

		/// <summary>
		/// Offers another use only from a guide answer given at or after the moment passed in, and
		/// only when no read is running. For example, a click at 10:00:05 and an answer from
		/// 10:00:03 give false until the next answer.
		/// </summary>
		public bool OffersAnotherUse(DateTime? after) =>
			after is { } since && _guideAnsweredAt is { } answered && answered >= since && !GuideChecking
			&& GuideRules.OffersAnotherUse(Guide, _training.IsOnItsWay, PerUse);

		public async Task StartNewSession()
		{
			if (!NewSessionReady || Sid is not { } oldSid)
			{
				NativeLog.Write($"onb: another use: the session is not ready (phase={Phase}); nothing is started");
				return;
			}
			if (!GuideRules.OffersAnotherUse(Guide, _training.IsOnItsWay, PerUse))
			{
				NativeLog.Write("onb: another use is not on offer; nothing is started");
				return;
			}
			// In the intro no use has been chosen yet, so nothing is thrown away; the guide is
			// only refreshed so the offer can update.
			if (Phase == OnbPhase.Intro)
			{
				_ = RefreshGuide(true);
				return;
			}
			if (_backend() is not { } backend) return;
			if (HasWorkInProgress)
			{
				var phaseBefore = Phase;
				// The confirmation awaits the user, so the session, phase and busy flags are
				// checked again; any change cancels the switch.
				if (!await ConfirmNewSession(Copy.T("new_session_confirm")) || Sid != oldSid || Phase != phaseBefore || Sending || Importing || MaskBusy)
				{
					NativeLog.Write($"onb: another use declined or moved on at phase={Phase}");
					return;
				}
			}
			await BeginNewSession(backend, oldSid, "another use");
		}

		/// <summary>
		/// A session exists, the tab is connected, and no send, import or mask change is running.
		/// </summary>
		bool NewSessionReady =>
			Sid != null && Phase is not (OnbPhase.Connecting or OnbPhase.Unreachable)
			&& !Sending && !Importing && !MaskBusy;

		/// <summary>
		/// Starts a fresh session in place of oldSid. The old sid is forgotten in the store only
		/// after StartFresh has adopted the new session. If the generation moved during the start,
		/// StartFresh returns false and nothing else changes.
		/// </summary>
		async Task BeginNewSession(Backend backend, string oldSid, string why)
		{
			int piecesBefore = Pieces;
			int gen = _gen;
			Sending = true;
			RefusalKey = null;
			try
			{
				if (!await StartFresh(backend, gen)) return;
				// The piece count is captured before StartFresh, because Adopt overwrites Pieces
				// with the new session's zero.
				_store.Forget(oldSid, piecesBefore);
				UseStored = false;
				PasteText = "";
				ResumeNotice = null;
				ConsentRefused = false;
				_training.ForgetFinished();
				_ = RefreshGuide(true);
				NativeLog.Write("onb: " + why + ": a new session");
			}
			catch (Exception e)
			{
				// The old session stays forgotten only on success. On failure the generic error is
				// shown, and the old sid is still on screen and in the store.
				RefusalKey = "status_error_generic";
				NativeLog.Write("onb: " + why + " failed " + Describe(e));
			}
			finally
			{
				if (gen == _gen) Sending = false;
			}
		}

		public enum WayBackKind
		{
			Back = 0,
			StartOver = 1,
		}

		/// <summary>
		/// Back is offered before any work exists in the phase, Start over once pieces, units or
		/// files exist, and nothing in the other phases.
		/// </summary>
		public WayBackKind? WayBack => Phase switch
		{
			OnbPhase.Route => WayBackKind.Back,
			OnbPhase.Write => Pieces > 0 ? WayBackKind.StartOver : WayBackKind.Back,
			OnbPhase.Upload => Upload.Units > 0 || Upload.Files.Count > 0 ? WayBackKind.StartOver : WayBackKind.Back,
			_ => null,
		};

		public bool WayBackBusy => Sending || Importing || MaskBusy;

		public void GoBack()
		{
			// Goes back only when the way back is plain Back, nothing is busy and a session
			// exists.
			if (WayBack != WayBackKind.Back || WayBackBusy || Sid == null) return;
			SaveDraftNow();
			RefusalKey = null;
			ConsentRefused = false;
			switch (Phase)
			{
				case OnbPhase.Write:
				// Upload returns to route choice only when writing is possible. Otherwise the
				// route was set to upload automatically by Pick, so going back lands on the intro.
				case OnbPhase.Upload when WriteRouteOpen:
					Phase = OnbPhase.Route;
					break;
				case OnbPhase.Route:
				case OnbPhase.Upload:
					Phase = OnbPhase.Intro;
					// Leaving the intro clears a held-back use, and the guide is refreshed without
					// forcing, so the fresh-read limit applies.
					HeldBackUse = null;
					_ = RefreshGuide();
					break;
				default:
					return;
			}
			Raise(null);
			NativeLog.Write($"onb: back to {Phase}");
		}

		/// <summary>
		/// Start over is refused while a training is on its way. In a done phase it needs this
		/// session's watched training to have failed in a way whose next step is StartOver.
		/// </summary>
		public bool CanStartOver
		{
			get
			{
				if (!NewSessionReady || _training.IsOnItsWay) return false;
				return Phase switch
				{
					OnbPhase.Write or OnbPhase.Upload => WayBack == WayBackKind.StartOver,
					OnbPhase.Done => _training.Sid == Sid && _training.IsFailed
						&& GuideRules.FailedWayOnOf(Route, _training.FailureKey, _training.CanRetry) == GuideRules.FailedWayOn.StartOver,
					_ => false,
				};
			}
		}

		public async Task StartOver()
		{
			if (!CanStartOver || Sid is not { } oldSid || _backend() is not { } backend)
			{
				NativeLog.Write($"onb: start over is not on offer (phase={Phase}); nothing is started");
				return;
			}
			var phaseBefore = Phase;
			// CanStartOver is checked again after the dialog, because a training may have started
			// or the phase may have moved meanwhile.
			if (!await ConfirmNewSession(Copy.T("new_session_confirm")) || Sid != oldSid || Phase != phaseBefore || !CanStartOver)
			{
				NativeLog.Write($"onb: start over declined at phase={Phase}");
				return;
			}
			await BeginNewSession(backend, oldSid, "start over");
		}

		public void Reconnect()
		{
			// Only from Unreachable with no session and no connect running; _connect is cleared so
			// Open starts a new attempt.
			if (Phase != OnbPhase.Unreachable || Sid != null || _connect is { IsCompleted: false }) return;
			NativeLog.Write("onb: connecting again (pressed)");
			_connect = null;
			Open();
		}

		/// <summary>
		/// Null when the session's use is not among the loaded uses, for example before tasks are
		/// loaded.
		/// </summary>
		public string? UseLine => UseRecord is { } use ? Copy.Fill("onb_use_line_pattern", ("use", UseLabel(use))) : null;

		string _lang = "ja";

		public string Lang
		{
			get => _lang;
			private set => Set(ref _lang, value);
		}

		/// <summary>The unit the account works in: the backend's own answer when it has given
		/// one for this writing language, the fallback table for the language otherwise. Read
		/// fresh, because the answer lands mid-session.</summary>
		public UnitsTable UnitTable => UnitsTable.From(_data["units"]) is { } u && u.Lang == Lang ? u : UnitsTable.Fallback(Lang);

		/// <summary>One text measured in this account's own unit; every typed-length check
		/// here measures with this.</summary>
		public int Measure(string text) => Units.Count(text, Lang);

		/// <summary>The writing language changed elsewhere in the app: the session on screen
		/// is put aside (its draft saved first) and the tab goes back to connecting, so the
		/// session that fits the new language is resumed or started when the tab is open.</summary>
		public void WritingLanguageChanged(string lang)
		{
			// Nothing to follow when no session is shown and no connect is pending, or when the
			// language is unchanged.
			if ((Sid == null && _connect is not { IsCompleted: false }) || Lang == lang) return;
			SaveDraftNow();
			// The generation goes up so every await still in flight drops its answer, and the
			// pending connect is let go so Open can connect for the new language. A call still in
			// flight leaves Sending alone once the generation has moved on, so it is reset here,
			// as ClearSession does.
			_gen++;
			_connect = null;
			Sending = false;
			Sid = null;
			Phase = OnbPhase.Connecting;
			NativeLog.Write($"onb: writing language {Lang} -> {lang}; the tab follows");
			// Reconnects at once only while the tab is open; otherwise the next Open connects for
			// the new language.
			if (_clockCts != null) Open();
		}

		/// <summary>Asked before a fresh session starts. Defaults to saying yes, so an unset
		/// hook never blocks; the shell wires the real confirmation.</summary>
		public Func<string, Task<bool>> ConfirmNewSession { get; set; } = _ => Task.FromResult(true);

		/// <summary>Asked before a swap that would throw away typed text. True means go ahead.
		/// Defaults to yes so an unset hook never blocks.</summary>
		public Func<string, Task<bool>> ConfirmSwap { get; set; } = _ => Task.FromResult(true);

		/// <summary>The language new tasks and sessions are fetched for. Defaults to
		/// Japanese.</summary>
		public Func<string> WritingLang { get; set; } = () => "ja";

		/// <summary>
		/// Chosen alternative per piece index; index 0 is the warmup. Loaded from and saved to the
		/// store for the session.
		/// </summary>
		Dictionary<int, int> _variants = [];
		/// <summary>
		/// When the current piece was started, for the seconds sent with each piece; reset on
		/// adopt, swap and send.
		/// </summary>
		DateTime _pieceStarted = DateTime.UtcNow;

		Strings _copy = Strings.Placeholder;

		/// <summary>
		/// The app-wide strings, read fresh on each use. CopyWith and ErrorLine prefer them to the
		/// onboarding copy.
		/// </summary>
		Strings App => _app();

		public void ApplyCopy(Strings copy)
		{
			Copy = copy;
			// Only logs what the copy loaded; the copy is used as given even with missing keys.
			NativeLog.Write($"onb: copy loaded={copy.Loaded} lang={copy.Language} missing={copy.Missing.Count} " + $"borrowed={copy.Borrowed.Count} origin={copy.Origin}");
			if (copy.Missing.Count > 0)
				NativeLog.Write("onb: missing copy keys: " + string.Join(", ", copy.Missing));
		}

		/// <summary>
		/// Starts the clock and refreshes the guide when the intro or no session is showing. A
		/// connect starts only when no session exists and none is pending, and is put off when
		/// WaitsForSignIn says nobody is signed in.
		/// </summary>
		public void Open()
		{
			StartClock();
			if (Phase == OnbPhase.Intro || Sid == null) _ = RefreshGuide();
			if (Sid != null || _connect is { IsCompleted: false }) return;
			Phase = OnbPhase.Connecting;
			if (WaitsForSignIn?.Invoke() ?? false)
			{
				NativeLog.Write("onb: nobody is signed in; the session is opened after the next sign-in");
				return;
			}
			_connect = Connect();
		}

		/// <summary>
		/// When unset, Open connects without waiting for a sign-in.
		/// </summary>
		public Func<bool>? WaitsForSignIn { get; set; }

		/// <summary>
		/// Stops the clock and saves the draft at once; the session itself stays on screen for the
		/// next Open.
		/// </summary>
		public void LeftTab()
		{
			_clockCts?.Cancel();
			_clockCts = null;
			SaveDraftNow();
			NativeLog.Write($"onb: tab left (sid={Sid ?? "-"} phase={Phase})");
		}

		/// <summary>Opens the session: while the engine does not know the account yet it is asked
		/// again every second, up to AccountLoadingTries answers; another failure is tried again a
		/// few times. A session put away meanwhile ends it.</summary>
		async Task Connect()
		{
			// Captured once; when the session is put away during a wait, the loop condition ends
			// the attempts.
			int gen = _gen;
			int loading = 0, failed = 0;
			while (gen == _gen)
			{
				try
				{
					// A missing backend throws a generic ApiException with code 0, which counts as
					// an ordinary failure.
					await ResumeOrStart(_backend() ?? throw new ApiException("status_error_generic", 0), gen);
					return;
				}
				catch (ApiException e) when (e.AccountLoading)
				{
					// Loading answers have their own counter, separate from failures. With the
					// default 120 the tab shows Unreachable on the 120th loading answer.
					if (++loading >= AccountLoadingTries) { GiveUp($"the account was still loading after {loading} answers", gen); return; }
					await Task.Delay(ConnectLoadingWait);
				}
				catch (Exception ex)
				{
					// With ConnectTries at 3, two failures are each followed by a two-second wait,
					// and the third gives up.
					if (++failed >= ConnectTries) { GiveUp($"{failed} failures, the last {ex.GetType().Name} {(ex as ApiException)?.Key}", gen); return; }
					NativeLog.Write($"onb: connecting failed ({ex.GetType().Name} {(ex as ApiException)?.Key}); trying again");
					await Task.Delay(ConnectRetryWait);
				}
			}
		}

		static readonly TimeSpan ConnectLoadingWait = TimeSpan.FromSeconds(1);
		static readonly TimeSpan ConnectRetryWait = TimeSpan.FromSeconds(2);
		const int ConnectTries = 3;

		/// <summary>
		/// Ignored for a generation that has moved on, so an old connect cannot mark a new session
		/// unreachable.
		/// </summary>
		void GiveUp(string why, int gen)
		{
			if (gen != _gen) return;
			Phase = OnbPhase.Unreachable;
			NativeLog.Write("onb: giving up for now — " + why);
		}

		/// <summary>
		/// Tries the remembered sids for the writing language in order. Sids whose session cannot
		/// be read, or whose language differs, are skipped without being dropped. The first
		/// matching one is resumed when it has pieces and its training is not done; otherwise it is
		/// dropped and a fresh session starts. Account-loading errors are rethrown so Connect can
		/// retry.
		/// </summary>
		async Task ResumeOrStart(Backend backend, int gen)
		{
			string want = WritingLang();
			foreach (var remembered in _store.SidsFor(want))
			{
				OnbSession? session = null;
				try
				{
					session = await backend.OnbSession(remembered);
				}
				catch (ApiException e) when (e.AccountLoading)
				{
					throw;
				}
				catch
				{
				}
				if (gen != _gen) return;
				if (session == null || session.Lang != want) continue;

				await LoadTasks(backend, session.Lang);
				if (gen != _gen) return;
				TrainStatus status;
				try
				{
					status = await backend.TrainStatus(remembered);
				}
				catch (ApiException e) when (e.AccountLoading)
				{
					throw;
				}
				catch
				{
					// A status read that fails counts as no training, so the session can still be
					// resumed as unfinished.
					status = new TrainStatus("none", null, 0, remembered, null, null, null, false, false);
				}
				if (gen != _gen) return;

				// A session without pieces, or whose training is done, is not resumed.
				if (session.Pieces > 0 && status.State != "done")
				{
					Adopt(session);
					_resumeChars = session.Chars;
					// The notice names the session's own count in its own unit; the Chars setter
					// clears it as soon as the count changes.
					ResumeNotice = App.Fill(Units.Key("onb_resume_notice", session.Unit), ("chars", Fmt.Count(session.Chars)));
					NativeLog.Write($"onb: resumed {session.Sid} pieces={session.Pieces} chars={session.Chars} " + $"training={status.State}");
					// Adopt already set Done for a written session. This also moves to Done for a
					// running training, a failed one that can retry, or an upload whose failure
					// calls for more writing.
					bool written = session.Route != "upload" && session.Chars >= session.Target;
					bool retryable = status.State == "failed" && status.Retry;
					bool addWriting = status.State == "failed" && session.Route == "upload" && GuideRules.AddWritingFailures.Contains(status.ErrorKey ?? "");
					if (written || status.IsRunning || retryable || addWriting)
					{
						Phase = OnbPhase.Done;
						_training.Watch(session.Sid);
					}
					return;
				}
				NativeLog.Write($"onb: {remembered} not resumable (pieces={session.Pieces} training={status.State})");
				_store.DropSid(remembered);
				// Only the first session in the writing language is considered; after dropping it,
				// a fresh session starts instead of trying older sids.
				break;
			}
			await StartFresh(backend, gen);
		}

		/// <summary>
		/// Loads tasks, starts a session and adopts it, returning false as soon as the generation
		/// moves. The new sid is stored as the last one before the session is read, so it is
		/// remembered even if that read fails.
		/// </summary>
		async Task<bool> StartFresh(Backend backend, int gen)
		{
			string want = WritingLang();
			await LoadTasks(backend, want);
			if (gen != _gen) return false;
			string fresh = await backend.OnbStart(want);
			if (gen != _gen) return false;
			_store.SetLastSid(fresh, want);
			var session = await backend.OnbSession(fresh);
			if (gen != _gen) return false;
			Adopt(session);
			NativeLog.Write($"onb: started {fresh} lang={session.Lang} target={session.Target} {session.Unit}");
			return true;
		}

		async Task LoadTasks(Backend backend, string lang)
		{
			// The tasks are fetched once per language; an empty document is fetched again.
			if (_data.Count > 0 && _dataLang == lang) return;
			_data = await backend.OnbTasks(lang);
			_dataLang = lang;
			NativeLog.Write($"onb: tasks loaded ({lang}), uses={Uses.Count}");
		}

		/// <summary>
		/// Applies an answer only while its sid is still on screen; the bool tells callers whether
		/// to run their follow-up.
		/// </summary>
		bool AdoptFor(string sid, OnbSession session)
		{
			if (Sid != sid)
			{
				NativeLog.Write("onb: an answer for a session that is no longer on screen is dropped");
				return false;
			}
			Adopt(session);
			return true;
		}

		/// <summary>
		/// Copies a session answer into the model and derives the phase. A different sid also
		/// clears the held-back use and loads the paste draft; the same sid keeps the paste box as
		/// typed.
		/// </summary>
		void Adopt(OnbSession session)
		{
			bool other = session.Sid != Sid;
			if (other) HeldBackUse = null;
			Sid = session.Sid;
			Lang = session.Lang;
			Use = session.Use;
			Pieces = session.Pieces;
			Chars = session.Chars;
			Target = session.Target;
			Started = session.Started;
			_variants = _store.Variants(session.Sid);
			Text = _store.Draft(session.Sid, session.Pieces) ?? "";
			RefusalKey = null;
			_pieceStarted = DateTime.UtcNow;
			// Older sessions without a route but with pieces count as written.
			Route = session.Route ?? (session.Pieces > 0 ? "write" : null);
			Upload = session.Upload ?? new OnbUpload();
			MinAny = session.MinAny;
			_sessionWriteRoute = session.WriteRoute;
			if (other) PasteText = _store.PasteDraft(session.Sid) ?? "";
			// For example, use "" gives Intro. A use with route null gives Route. Route "write"
			// with chars 1999 of target 2000 gives Write, and 2000 of 2000 gives Done. Upload
			// stays Upload whatever the counts.
			Phase = session.Use.Length == 0 ? OnbPhase.Intro
				: Route == "upload" ? OnbPhase.Upload
				: Route == null ? OnbPhase.Route
				: session.Chars >= session.Target ? OnbPhase.Done
				: OnbPhase.Write;
			Raise(null);
		}

		void StartClock()
		{
			// Only one clock runs; a second Open does not start another.
			if (_clockCts != null) return;
			var cts = new CancellationTokenSource();
			_clockCts = cts;
			_ = Clock(cts.Token);
		}

		/// <summary>
		/// Raises Tick by one every 30 seconds until the token is canceled; cancellation during the
		/// wait ends the loop without a further tick.
		/// </summary>
		async Task Clock(CancellationToken ct)
		{
			while (!ct.IsCancellationRequested)
			{
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(30), ct);
				}
				catch (TaskCanceledException)
				{
					break;
				}
				Tick += 1;
			}
		}

		JsonObject? Dict(string key) => _data[key] as JsonObject;

		/// <summary>
		/// A missing key or a value that is not an array gives an empty list; entries that are not
		/// objects are dropped.
		/// </summary>
		List<JsonObject> ListOf(string key) => (_data[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();

		/// <summary>
		/// Entries without both id and label are dropped; a missing len means 150.
		/// </summary>
		public IReadOnlyList<OnbUse> Uses =>
			ListOf("uses")
				.Select(u => Json.Str(u, "id") is { } id && Json.Str(u, "label") is { } label ? new OnbUse(id, label, Json.Int(u, "len") ?? 150) : null)
				.OfType<OnbUse>()
				.ToList();

		OnbUse? UseRecord => Uses.FirstOrDefault(u => u.Id == Use);

		List<string> Scenes =>
			(_data["scenes"] as JsonArray ?? new JsonArray())
				.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
				.OfType<string>()
				.ToList();

		/// <summary>
		/// The button and note appear only when the tasks name them; the copy's wording then wins
		/// over the tasks' own text.
		/// </summary>
		public string? SwapButtonTitle => Json.Str(_data, "button") is { } button ? CopyOr("swap_button", button) : null;

		public string? SwapNote => Json.Str(_data, "note") is { } note ? CopyOr("swap_note", note) : null;

		public string UseLabel(OnbUse use) => CopyOr("use_label_" + use.Id, use.Label);

		string CopyOr(string key, string fallback) => Copy.Has(key) ? Copy.T(key) : fallback;

		/// <summary>
		/// Tasks for the chosen use when that list is non-empty, the general list otherwise.
		/// </summary>
		List<JsonObject> TaskList
		{
			get
			{
				var list = ListOf("tasks_" + Use);
				return list.Count != 0 ? list : ListOf("tasks");
			}
		}

		public int Variant(int idx) => _variants.TryGetValue(idx, out var v) ? v : 0;

		/// <summary>
		/// Index 0 is the warmup, per use or general. Later pieces cycle through the task list:
		/// with 3 tasks, pieces 1 and 4 both use the first. Prompt, material and scene each come
		/// from the chosen alternative when it has that key, and from the base task otherwise.
		/// </summary>
		public OnbTask TaskAt(int idx)
		{
			if (idx == 0)
			{
				var warm = Dict("warmup_" + Use) ?? Dict("warmup") ?? new JsonObject();
				return new OnbTask(Json.Str(warm, "prompt") ?? "", Json.Str(warm, "material"), null, true, false);
			}
			var list = TaskList;
			if (list.Count == 0) return OnbTask.Empty;
			var baseTask = list[(idx - 1) % list.Count];
			var alts = (baseTask["alts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
			// Variant 0 is the base task and v > 0 is alternative v - 1. The modulo keeps a stored
			// variant in range if the alternatives shrank: with 1 alternative, a stored 2 becomes
			// 0.
			int v = Variant(idx) % (alts.Count + 1);
			return new OnbTask(Field("prompt") ?? "", Field("material"), SceneOf(), false, alts.Count > 0);

			string? Field(string key) =>
				v > 0 && alts[v - 1].ContainsKey(key) ? Json.Str(alts[v - 1], key) : Json.Str(baseTask, key);

			int? SceneOf() =>
				v > 0 && alts[v - 1].ContainsKey("scene") ? Json.Int(alts[v - 1], "scene") : Json.Int(baseTask, "scene");
		}

		public OnbTask CurrentTask => TaskAt(Pieces);

		/// <summary>
		/// The warmup aims at the unit table's warmup minimum; other tasks aim at the use's len, or
		/// that minimum when the use is unknown.
		/// </summary>
		public int Goal(OnbTask task) => task.Warm ? UnitTable.OnbWarmupMin : UseRecord?.Len ?? UnitTable.OnbWarmupMin;

		public int? ExpectedPieces => UseRecord is { } use ? GuideRules.ExpectedPieces(Target, UnitTable.OnbWarmupMin, use.Len) : null;

		public int Minimum(OnbTask task) => task.Warm ? UnitTable.OnbWarmupMin : UnitTable.OnbTaskMin;

		public int Typed => Measure(Text);

		/// <summary>
		/// Compares the untrimmed text, while Submit and SendPiece measure the trimmed text.
		/// </summary>
		public bool CanGoNext => !Sending && Typed >= Minimum(CurrentTask);

		/// <summary>
		/// Progress toward the minimum in 5 percent steps, capped at full. For example, minimum 100
		/// and 50 typed give 10 steps, 50, so 0.5; 250 typed give 50 steps, capped at 100, so 1.0.
		/// </summary>
		public double Progress
		{
			get
			{
				int min = Minimum(CurrentTask);
				if (min <= 0) return 0;
				double steps = OnbRules.Round((double)Typed / min * 20);
				return Math.Min(100, steps * 5) / 100;
			}
		}

		/// <summary>
		/// True when this done session's watched training failed or was refused.
		/// </summary>
		public bool TrainingStopped =>
			Phase == OnbPhase.Done && Sid is { } sid && _training.Sid == sid
			&& (_training.IsFailed || _training.RefusalKey != null);

		public string HeadingText
		{
			get
			{
				// A blocked start card takes over the intro heading.
				if (Phase == OnbPhase.Intro && StartBlocked) return Copy.T("guide_blocked_heading");
				return Phase switch
				{
					OnbPhase.Connecting or OnbPhase.Unreachable or OnbPhase.Intro or OnbPhase.Route => Copy.T("intro_h1"),
					OnbPhase.Upload => Copy.T("upload_h1"),
					OnbPhase.Done => Copy.T(TrainingStopped ? "training_failed_h1" : "done_h1"),
					_ => Pieces == 0 ? Copy.T("warmup_h1") : Copy.Fill("task_h1_pattern", ("idx", Pieces.ToString())),
				};
			}
		}

		public string LeadText
		{
			get
			{
				if (Phase == OnbPhase.Intro && StartBlocked) return "";
				switch (Phase)
				{
					case OnbPhase.Connecting:
					case OnbPhase.Unreachable:
					case OnbPhase.Intro:
						// Upload-only wording appears only when writing is closed and some copy
						// holds that sentence.
						if (!WriteRouteOpen && CopyWith("intro_lead_app_upload_only") is { } only) return only.T("intro_lead_app_upload_only");
						return Copy.T("intro_lead_app");
					case OnbPhase.Route:
						return "";
					case OnbPhase.Upload:
						return Copy.T("upload_lead");
					case OnbPhase.Done:
						// Upload sessions and stopped trainings have no summary lead.
						if (Route == "upload" || TrainingStopped) return "";
						return Copy.Fill(Units.Key("done_lead_pattern", UnitTable.Unit), ("chars", Fmt.Count(Chars)), ("pieces", Fmt.Count(Pieces)), ("minutes", Fmt.Count(Minutes)));
					default:
						var task = CurrentTask;
						if (task.Warm) return "";
						return Copy.Fill(Units.Key("task_lead_pattern", UnitTable.Unit), ("goal", Fmt.Count(Goal(task))), ("min", Fmt.Count(Minimum(task))));
				}
			}
		}

		/// <summary>
		/// Shown only for tasks that carry material.
		/// </summary>
		public string HintLine => CurrentTask.Material == null ? "" : Copy.T("hint_material_order");

		public string? SceneChip => SceneName is { } scene ? Copy.Fill("scene_pattern", ("scene", scene)) : null;

		public string? SceneName
		{
			get
			{
				var scenes = Scenes;
				// A scene index out of range gives no chip rather than an error.
				return CurrentTask.Scene is { } i && i >= 0 && i < scenes.Count ? scenes[i] : null;
			}
		}

		public string CountLine
		{
			get
			{
				int typed = Typed;
				int min = Minimum(CurrentTask);
				string count = Copy.Fill(Units.Key("count_pattern", UnitTable.Unit), ("chars", Fmt.Count(typed)));
				// For example, minimum 300 and 120 typed give a count of 120 and a remaining 180;
				// at 300 or more the OK suffix is used.
				string rest = typed < min
					? Copy.Fill(Units.Key("count_remaining_pattern", UnitTable.Unit), ("remaining", Fmt.Count(min - typed)))
					: Copy.T("count_ok_suffix");
				return count + " " + rest;
			}
		}

		public string? MilestoneLine
		{
			get
			{
				// A milestone line shows after every fourth piece while writing: pieces 4, 8 and
				// 12.
				if (Phase != OnbPhase.Write || Pieces <= 0 || Pieces % 4 != 0) return null;
				return Copy.Fill(Units.Key("milestone_pattern", UnitTable.Unit), ("chars", Fmt.Count(Chars)), ("remaining", Fmt.Count(Math.Max(0, Target - Chars))));
			}
		}

		/// <summary>
		/// For example, a session started 1000 seconds ago gives 16.67 minutes, rounded by
		/// OnbRules.Round; zero or less for Started means no start is known.
		/// </summary>
		public int Minutes =>
			Started <= 0
				? 0
				: Math.Max(0, (int)OnbRules.Round((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d - Started) / 60d));

		public string StatusChars => Copy.Fill(Units.Key("status_chars_pattern", UnitTable.Unit), ("chars", Fmt.Count(Chars)), ("target", Fmt.Count(Target)));

		public string StatusPieces => Copy.Fill("status_pieces_pattern", ("pieces", Fmt.Count(Pieces)));

		public string StatusMinutes => Copy.Fill("status_minutes_pattern", ("minutes", Fmt.Count(Minutes)));

		public string ElapsedLine(double seconds) =>
			Copy.Fill("status_minutes_pattern", ("minutes", Fmt.Count(Math.Max(0, (int)OnbRules.Round(seconds / 60d)))));

		/// <summary>
		/// The session's own answer wins; the unit table decides only when the session gave none.
		/// </summary>
		public bool WriteRouteOpen => _sessionWriteRoute ?? UnitTable.WriteRoute;

		/// <summary>
		/// Prefers the app strings, then the onboarding copy; null when neither has the key.
		/// </summary>
		Strings? CopyWith(string key) => App.Has(key) ? App : Copy.Has(key) ? Copy : null;

		public string UploadShortNote => FloorLine("upload_short_note", ("min_any", Fmt.Count(Upload.MinAny)), ("remaining", Fmt.Count(Math.Max(0, Upload.MinAny - Upload.Counted))));

		/// <summary>A floor line in the account unit's own wording when the copy has one, the
		/// plain wording otherwise, or null when neither copy has it.</summary>
		public string? FloorLine(string key, params (string Key, string Value)[] vars)
		{
			// Tries the key in the account unit's wording first. For example, a plain key "x"
			// looks for the unit form Units.Key gives, then for "x" itself, and yields null when
			// no copy has either.
			var plain = Units.Key(key, UnitTable.Unit);
			var name = CopyWith(plain) != null ? plain : key;
			return CopyWith(name)?.Fill(name, vars);
		}

		public string? UploadFloorNote => FloorLine("upload_floor_note", ("min_any", Fmt.Count(Upload.MinAny)));

		public string? WriteClosedNote
		{
			get
			{
				if (WriteRouteOpen || Phase != OnbPhase.Write) return null;
				return FloorLine("upload_write_route_closed_note", ("min_any", Fmt.Count(MinAny)));
			}
		}

		public string? UploadDescFloor
		{
			get
			{
				if (WriteRouteOpen) return null;
				return FloorLine("route_upload_desc_floor", ("min_any", Fmt.Count(MinAny)), ("min_full", Fmt.Count(Upload.MinFull)));
			}
		}

		public string ErrorLine(string key)
		{
			// With no floor, MinAny of zero or less, a plain sentence is used if one exists;
			// otherwise the floor line names MinAny. Other keys come straight from the app
			// strings.
			if (key == "upload_too_little")
			{
				if (MinAny <= 0 && CopyWith("upload_too_little_plain") is { } plain) return plain.T("upload_too_little_plain");
				if (FloorLine("upload_too_little", ("min_any", Fmt.Count(MinAny))) is { } basic) return basic;
			}
			return App.T(key);
		}

		/// <summary>
		/// Needs the counted work to reach the upload floor and, after a too-little failure, to
		/// have grown past that run.
		/// </summary>
		public bool CanStartUpload =>
			Phase == OnbPhase.Upload && !Importing && !Sending && !MaskBusy
			&& Upload.Counted >= Upload.MinAny
			&& !NeedsMoreThanLastRun;

		/// <summary>True when the failed training of this session was refused for too little
		/// writing and the counted work has not grown past what that run counted.</summary>
		public bool NeedsMoreThanLastRun
		{
			get
			{
				// Applies only in the upload phase, and only when the upload records what the last
				// run counted.
				if (Phase != OnbPhase.Upload || Sid is not { } sid) return false;
				if (Upload.FiredCounted is not { } fired) return false;
				// Turning on the stored texts that the failed run did not use lifts the block even
				// with no new work.
				return _training.Sid == sid
					&& _training.IsFailed && _training.FailureKey == "upload_too_little"
					&& !(OffersUseStored && UseStored && _training.Status?.UsedStored != true)
					&& Upload.Counted <= fired;
			}
		}

		/// <summary>Whether the training also reads the texts stored for the session. An offer
		/// only: the checkbox is the writer's to take.</summary>
		public bool UseStored
		{
			get => _useStored;
			set => Set(ref _useStored, value);
		}
		bool _useStored;

		/// <summary>
		/// Offered when the upload has stored texts and the guide either has no style table or has
		/// a style for this use and language.
		/// </summary>
		public bool OffersUseStored =>
			Phase == OnbPhase.Upload && Upload.StoredTexts && (Guide?.Train?.Styles is not { } styles || styles.Has(Use, Lang));

		/// <summary>
		/// Chooses a use from the intro. With per-use guidance, a use that has a card is held back
		/// and nothing is sent. After the backend accepts, the session is re-read; when writing is
		/// closed, the upload route is chosen at once in the same busy span.
		/// </summary>
		public async Task Pick(string id)
		{
			if (Sid is not { } sid || Sending || Phase != OnbPhase.Intro || _backend() is not { } backend) return;
			HeldBackUse = null;
			if (PerUse && GuideRules.UseCardOf(Guide, id, Lang, null) is { } card)
			{
				HeldBackUse = id;
				NativeLog.Write($"onb: use={id} held back {card}");
				return;
			}
			Sending = true;
			RefusalKey = null;
			try
			{
				await backend.OnbUse(sid, id);
				AdoptFor(sid, await backend.OnbSession(sid));
				ResumeNotice = null;
				NativeLog.Write("onb: use=" + id);
				if (Sid == sid && Phase == OnbPhase.Route && !WriteRouteOpen)
					await ChooseRouteCore(sid, backend, "upload");
			}
			catch (ApiException e)
			{
				RefusalKey = e.Key;
				NativeLog.Write($"onb: use refused {e.Code} {e.Key}");
			}
			catch (Exception e)
			{
				RefusalKey = "status_error_generic";
				NativeLog.Write("onb: use failed " + Describe(e));
			}
			Sending = false;
		}

		public async Task ChooseRoute(string route)
		{
			if (Sid is not { } sid || Sending || Phase != OnbPhase.Route || _backend() is not { } backend) return;
			Sending = true;
			RefusalKey = null;
			await ChooseRouteCore(sid, backend, route);
			Sending = false;
		}

		/// <summary>
		/// Shared by ChooseRoute and Pick; the caller owns Sending and RefusalKey.
		/// </summary>
		async Task ChooseRouteCore(string sid, Backend backend, string route)
		{
			try
			{
				AdoptFor(sid, await backend.OnbRoute(sid, route));
				NativeLog.Write("onb: route=" + route);
			}
			catch (ApiException e)
			{
				RefusalKey = e.Key;
				NativeLog.Write($"onb: route refused {e.Code} {e.Key}");
			}
			catch (Exception e)
			{
				RefusalKey = "status_error_generic";
				NativeLog.Write("onb: route failed " + Describe(e));
			}
		}

		public Task AddFiles(IReadOnlyList<string> paths)
		{
			if (paths.Count == 0) return Task.CompletedTask;
			// Nothing is sent for an empty list of paths.
			return RunImport($"add {paths.Count} file(s)", (b, sid) => b.OnbImport(sid, paths, null));
		}

		public Task AddPaste()
		{
			string body = PasteText.Trim();
			if (body.Length == 0) return Task.CompletedTask;
			if (Sid is not { } pasteSid) return Task.CompletedTask;
			// The paste box and its stored draft are cleared only when the answer was adopted for
			// the same session.
			return RunImport($"paste {Measure(body)} {UnitTable.Unit}", (b, sid) => b.OnbImport(sid, Array.Empty<string>(), body), () =>
			{
				_pasteCts?.Cancel();
				PasteText = "";
				_store.SetPasteDraft("", pasteSid);
			});
		}

		/// <summary>
		/// Saves the paste box after OnbRules.DraftDelay; each change cancels the previous pending
		/// save, so only the last value within the delay is written.
		/// </summary>
		public void PasteChanged()
		{
			if (Sid is not { } sid || Phase != OnbPhase.Upload) return;
			string value = PasteText;
			_pasteCts?.Cancel();
			var cts = new CancellationTokenSource();
			_pasteCts = cts;
			_ = SavePasteLater(sid, value, cts.Token);
		}

		async Task SavePasteLater(string sid, string value, CancellationToken ct)
		{
			try
			{
				await Task.Delay(OnbRules.DraftDelay, ct);
			}
			catch (TaskCanceledException)
			{
				return;
			}
			_store.SetPasteDraft(value, sid);
		}

		public Task RemoveFile(int n) => RunImport($"remove {n}", (b, sid) => b.OnbImportRemove(sid, n));

		public Task SetSender(string addr, bool on)
		{
			// Builds the full set of picked senders with one address toggled, sorted by ordinal
			// comparison, and sends the whole list.
			var picked = Upload.Senders.Where(s => s.Picked).Select(s => s.Addr).ToHashSet();
			if (on) picked.Add(addr);
			else picked.Remove(addr);
			var list = picked.OrderBy(a => a, StringComparer.Ordinal).ToList();
			return RunImport($"senders {list.Count}", (b, sid) => b.OnbImportSenders(sid, list));
		}

		public Task KeepMasked(OnbMaskedItem item, bool keep) =>
			RunMask(keep ? "mask keep" : "mask unkeep", (b, sid) => b.OnbMask(sid, keep ? "keep" : "unkeep", item.W, item.Kind));

		public Task AddMaskWord(string word, string kind, Action done) =>
			RunMask("mask word_add", (b, sid) => b.OnbMask(sid, "word_add", word, kind), done);

		public Task RemoveMaskWord(OnbMaskWord item) =>
			RunMask("mask word_remove", (b, sid) => b.OnbMask(sid, "word_remove", item.W, null));

		/// <summary>
		/// Any failure, and any state other than an upload session, gives null.
		/// </summary>
		public async Task<int?> MaskedLeft(string word)
		{
			if (Sid is not { } sid || Phase != OnbPhase.Upload || _backend() is not { } backend) return null;
			try
			{
				return await backend.OnbMaskFind(sid, word);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Runs one mask change with MaskBusy set and adopts the answer. It refuses while anything
		/// else is running, and done runs only when the answer still fits the session on screen.
		/// </summary>
		async Task RunMask(string what, Func<Backend, string, Task<OnbSession>> call, Action? done = null)
		{
			if (Sid is not { } sid || Phase != OnbPhase.Upload || Importing || Sending || MaskBusy || _backend() is not { } backend) return;
			MaskBusy = true;
			RefusalKey = null;
			try
			{
				if (AdoptFor(sid, await call(backend, sid))) done?.Invoke();
				NativeLog.Write($"onb: {what} -> masked={Upload.MaskedPlaces} kept={Upload.MaskedKept}");
			}
			catch (ApiException e)
			{
				RefusalKey = e.Key;
				NativeLog.Write($"onb: {what} refused {e.Code} {e.Key}");
			}
			catch (Exception e)
			{
				RefusalKey = "status_error_generic";
				NativeLog.Write("onb: " + what + " failed " + Describe(e));
			}
			MaskBusy = false;
		}

		/// <summary>
		/// The import counterpart of RunMask, guarded by Importing; it does not check MaskBusy.
		/// </summary>
		async Task RunImport(string what, Func<Backend, string, Task<OnbSession>> call, Action? done = null)
		{
			if (Sid is not { } sid || Phase != OnbPhase.Upload || Importing || Sending || _backend() is not { } backend) return;
			Importing = true;
			RefusalKey = null;
			try
			{
				if (AdoptFor(sid, await call(backend, sid))) done?.Invoke();
				NativeLog.Write($"onb: import {what} -> units={Upload.Units} counted={Upload.Counted}");
			}
			catch (ApiException e)
			{
				RefusalKey = e.Key;
				NativeLog.Write($"onb: import {what} refused {e.Code} {e.Key}");
			}
			catch (Exception e)
			{
				RefusalKey = "status_error_generic";
				NativeLog.Write("onb: import " + what + " failed " + Describe(e));
			}
			Importing = false;
		}

		/// <summary>
		/// Starts training for an upload session. A 409 is taken as a run already started. A
		/// consent refusal shows the consent card and refreshes the guide. A refusal for missing
		/// stored texts also clears the checkbox.
		/// </summary>
		public async Task StartUpload()
		{
			if (Sid is not { } sid || !CanStartUpload || _backend() is not { } backend) return;
			Sending = true;
			RefusalKey = null;
			ConsentRefused = false;
			// Captured before the await, so the value sent is the one shown when the button was
			// pressed.
			bool useStored = OffersUseStored && UseStored;
			try
			{
				await backend.Train(sid, useStored, false);
				StartedTraining(sid);
			}
			catch (ApiException e) when (e.Key == ConsentRefusalKey)
			{
				if (Sid == sid)
				{
					ConsentRefused = true;
					_ = RefreshGuide(true);
				}
				NativeLog.Write($"onb: upload train refused {e.Code} {e.Key}");
			}
			catch (ApiException e) when (e.Code == 409)
			{
				StartedTraining(sid);
			}
			catch (ApiException e)
			{
				RefusalKey = e.Key;
				if (e.Key == "no_stored_texts") UseStored = false;
				NativeLog.Write($"onb: upload train refused {e.Code} {e.Key}");
			}
			catch (Exception e)
			{
				RefusalKey = "status_error_generic";
				NativeLog.Write("onb: upload train failed " + Describe(e));
			}
			Sending = false;
		}

		/// <summary>
		/// Moves to Done and watches a new run only while the same sid is on screen; the
		/// stored-texts checkbox is cleared for the next time.
		/// </summary>
		void StartedTraining(string sid)
		{
			if (Sid != sid)
			{
				NativeLog.Write("onb: a training started for a session that is no longer on screen; not watched");
				return;
			}
			UseStored = false;
			Phase = OnbPhase.Done;
			_training.WatchNewRun(sid);
			NativeLog.Write($"onb: upload training started at counted={Upload.Counted}, watching");
		}

		/// <summary>
		/// Offered when this done session's watched training failed and its failure calls for
		/// adding writing.
		/// </summary>
		public bool CanAddWriting =>
			Phase == OnbPhase.Done && Sid is { } sid && _training.Sid == sid && _training.IsFailed && !Sending
			&& GuideRules.FailedWayOnOf(Route, _training.FailureKey, _training.CanRetry) == GuideRules.FailedWayOn.AddWriting;

		/// <summary>
		/// Returns to the upload phase of the same session without sending anything.
		/// </summary>
		public void AddWritingAfterFailure()
		{
			if (!CanAddWriting) return;
			RefusalKey = null;
			ConsentRefused = false;
			Phase = OnbPhase.Upload;
			Raise(null);
			NativeLog.Write("onb: more writing after the failed training of " + (Sid ?? "-"));
		}

		public bool CanRetryTraining =>
			Phase == OnbPhase.Done && Sid is { } sid && _training.Sid == sid && _training.CanRetry && !Sending;

		/// <summary>
		/// Starts the failed training again with the third Train argument set to true. The outcomes
		/// mirror StartUpload, but the refusal key is set only while the same sid is on screen.
		/// </summary>
		public async Task RetryTraining()
		{
			if (Sid is not { } sid || !CanRetryTraining || _backend() is not { } backend) return;
			Sending = true;
			RefusalKey = null;
			ConsentRefused = false;
			try
			{
				await backend.Train(sid, false, true);
				if (Sid == sid)
				{
					_training.WatchNewRun(sid);
					NativeLog.Write("onb: the failed training of " + sid + " was started again");
				}
			}
			catch (ApiException e) when (e.Key == ConsentRefusalKey)
			{
				if (Sid == sid)
				{
					ConsentRefused = true;
					_ = RefreshGuide(true);
				}
				NativeLog.Write($"onb: training again refused {e.Code} {e.Key}");
			}
			catch (ApiException e) when (e.Code == 409)
			{
				if (Sid == sid) _training.WatchNewRun(sid);
				NativeLog.Write("onb: training again answered 409 " + e.Key + "; watching");
			}
			catch (ApiException e)
			{
				if (Sid == sid) RefusalKey = e.Key;
				NativeLog.Write($"onb: training again refused {e.Code} {e.Key}");
			}
			catch (Exception e)
			{
				if (Sid == sid) RefusalKey = "status_error_generic";
				NativeLog.Write("onb: training again failed " + Describe(e));
			}
			Sending = false;
		}

		/// <summary>
		/// Moves the current piece to its next alternative, asking first when the typed text
		/// reaches OnbSwapKeep. The variant is saved to the store, and the draft is saved under the
		/// same piece index. Index 0, the warmup, is never swapped.
		/// </summary>
		public async Task SwapTopic()
		{
			if (Phase != OnbPhase.Write || Sid is not { } sid) return;
			int idx = Pieces;
			if (idx <= 0) return;
			int kept = Measure(Text);
			if (kept >= UnitTable.OnbSwapKeep && !await ConfirmSwap(Copy.T("swap_confirm")))
			{
				NativeLog.Write($"onb: swap declined at {kept} chars");
				return;
			}
			var list = TaskList;
			if (list.Count == 0) return;
			// For example, a task with 2 alternatives has 3 variants, and swaps cycle 0, 1, 2, 0.
			int count = list[(idx - 1) % list.Count]["alts"] is JsonArray alts ? alts.Count + 1 : 1;
			_variants[idx] = (Variant(idx) + 1) % count;
			_store.SetVariants(_variants, sid);
			SaveDraftNow();
			_pieceStarted = DateTime.UtcNow;
			Raise(null);
			NativeLog.Write($"onb: swap idx={idx} variant={Variant(idx)}/{count} kept={kept} chars");
		}

		public async Task Submit()
		{
			if (Phase != OnbPhase.Write || Sid == null || Sending) return;
			// The trimmed text must reach the task minimum; shorter text is silently not sent.
			if (Measure(Text.Trim()) < Minimum(CurrentTask)) return;
			await SendPiece();
		}

		/// <summary>
		/// Sends the current piece with the seconds spent on it, then takes the backend's counts.
		/// On reaching the target the phase becomes Done and the training is watched.
		/// </summary>
		async Task SendPiece()
		{
			if (Phase != OnbPhase.Write || Sid is not { } sid || Sending || _backend() is not { } backend) return;
			int idx = Pieces;
			var task = CurrentTask;
			string body = Text.Trim();
			if (Measure(body) < Minimum(task)) return;
			// The seconds are measured before the await, so network time is not counted.
			int sec = Math.Max(0, (int)OnbRules.Round((DateTime.UtcNow - _pieceStarted).TotalSeconds));
			Sending = true;
			RefusalKey = null;
			// A pending delayed save is canceled so it cannot write the draft again after
			// ClearDraft.
			_draftCts?.Cancel();
			try
			{
				var result = await backend.OnbPiece(sid, task.Prompt, task.Scene, task.Material, body, sec);
				if (Sid != sid)
				{
					NativeLog.Write("onb: a piece was kept for a session that is no longer on screen; the answer is dropped");
					return;
				}
				// Clears the draft of the piece just sent, keyed by the index captured before the
				// send.
				_store.ClearDraft(sid, idx);
				Pieces = result.Pieces;
				Chars = result.Chars;
				Target = result.Target;
				ResumeNotice = null;
				// Loads any draft already stored for the next piece index.
				Text = _store.Draft(sid, result.Pieces) ?? "";
				_pieceStarted = DateTime.UtcNow;
				NativeLog.Write($"onb: piece {idx} sent, {Measure(body)} {UnitTable.Unit} in {sec}s -> " + $"chars={result.Chars}/{result.Target} n={result.Pieces}");
				if (Chars >= Target)
				{
					Phase = OnbPhase.Done;
					_training.Watch(sid);
					NativeLog.Write($"onb: target reached at {Chars} chars, watching training");
				}
				Raise(null);
			}
			catch (ApiException e)
			{
				RefusalKey = e.Key;
				NativeLog.Write($"onb: piece refused {e.Code} {e.Key}");
			}
			catch (Exception e)
			{
				RefusalKey = "status_error_generic";
				NativeLog.Write("onb: piece failed " + Describe(e));
			}
			Sending = false;
		}

		/// <summary>
		/// Saves the draft after OnbRules.DraftDelay under the sid and piece index current at the
		/// change. Properties derived from the text are raised here, since the Text setter raises
		/// only Text.
		/// </summary>
		public void TextChanged()
		{
			if (Sid is not { } sid || Phase != OnbPhase.Write) return;
			int idx = Pieces;
			string value = Text;
			_draftCts?.Cancel();
			var cts = new CancellationTokenSource();
			_draftCts = cts;
			_ = SaveLater(sid, idx, value, cts.Token);
			Raise(nameof(Typed));
			Raise(nameof(CanGoNext));
			Raise(nameof(Progress));
			Raise(nameof(CountLine));
		}

		async Task SaveLater(string sid, int idx, string value, CancellationToken ct)
		{
			try
			{
				await Task.Delay(OnbRules.DraftDelay, ct);
			}
			catch (TaskCanceledException)
			{
				return;
			}
			_store.SetDraft(value, sid, idx);
		}

		/// <summary>
		/// Writes the draft at once and cancels the pending delayed save. It writes the written
		/// text in Write, the paste box in Upload, and nothing in other phases.
		/// </summary>
		void SaveDraftNow()
		{
			if (Sid is not { } sid) return;
			if (Phase == OnbPhase.Write)
			{
				_draftCts?.Cancel();
				_store.SetDraft(Text, sid, Pieces);
				return;
			}
			if (Phase == OnbPhase.Upload)
			{
				_pasteCts?.Cancel();
				_store.SetPasteDraft(PasteText, sid);
			}
		}

		/// <summary>
		/// Resets the session and all guide state; the generation and clock are left as they are.
		/// </summary>
		internal void ForgetForSelftest()
		{
			ClearSession();
			Guide = null;
			_guideReadAt = null;
			_guideAnsweredAt = null;
			_guideAgain = false;
			GuideChecking = false;
		}

		internal void IngestTasksForSelftest(JsonObject data)
		{
			_data = data;
			// The language is taken from the document's units, or "ja" when it has none.
			_dataLang = UnitsTable.From(data["units"])?.Lang ?? "ja";
		}

		internal void AdoptForSelftest(OnbSession session) => Adopt(session);

		internal async Task<bool> LoadTasksForShots(string lang)
		{
			if (_backend() is not { } backend) return false;
			await LoadTasks(backend, lang);
			return true;
		}

		internal IReadOnlyList<string> ScenesForShots => Scenes;

		internal string WritingLangForShots => WritingLang();

		/// <summary>
		/// Puts a given session and text on screen for screenshots, with all busy and error state
		/// cleared and an optional phase forced.
		/// </summary>
		internal void ShowForShots(OnbSession session, string text, OnbPhase? phase = null, string? source = null)
		{
			_draftCts?.Cancel();
			Adopt(session);
			ShotsSource = source;
			Raise(nameof(ShotsSource));
			Text = text;
			ResumeNotice = null;
			RefusalKey = null;
			Importing = false;
			Sending = false;
			PasteText = "";
			if (phase is { } p) Phase = p;
			Raise(null);
		}

		internal void ShowIntroForShots(GuideInfo? guide, string? heldBack = null)
		{
			_draftCts?.Cancel();
			// A session with the sid "shots" and no use, so Adopt derives the intro.
			Adopt(new OnbSession { Sid = "shots", Use = "", Pieces = 0, Chars = 0, Route = null, MinAny = 8000, Started = 0 });
			ShotsSource = null;
			Raise(nameof(ShotsSource));
			ResumeNotice = null;
			RefusalKey = null;
			Importing = false;
			Sending = false;
			PasteText = "";
			Guide = guide;
			_guideReadAt = DateTime.UtcNow;
			_guideAnsweredAt = guide != null ? _guideReadAt : null;
			GuideChecking = false;
			Phase = OnbPhase.Intro;
			HeldBackUse = heldBack;
			Raise(null);
		}

		/// <summary>
		/// Its setter does not go through Set, so every writer raises the change itself.
		/// </summary>
		public string? ShotsSource { get; private set; }

		internal void ShowDoneForShots(string? route, GuideInfo? guide, bool answered = true)
		{
			_draftCts?.Cancel();
			// Chars equal to Target makes Adopt derive Done before the phase is set explicitly.
			Adopt(new OnbSession { Sid = "shots", Use = "work_mail", Pieces = 1, Chars = 2000, Target = 2000, Route = route, MinAny = 8000, Started = 0 });
			ShotsSource = null;
			Raise(nameof(ShotsSource));
			ResumeNotice = null;
			RefusalKey = null;
			Importing = false;
			Sending = false;
			PasteText = "";
			Guide = guide;
			_guideReadAt = guide != null ? DateTime.UtcNow : null;
			_guideAnsweredAt = answered ? _guideReadAt : null;
			GuideChecking = false;
			Phase = OnbPhase.Done;
			Raise(null);
		}

		internal void ShowUnreachableForShots()
		{
			_draftCts?.Cancel();
			_connect = null;
			Sid = null;
			RefusalKey = null;
			ResumeNotice = null;
			Phase = OnbPhase.Unreachable;
			Raise(null);
		}

		/// <summary>
		/// API errors are logged as code and key, others as the exception type name.
		/// </summary>
		static string Describe(Exception e) => e is ApiException api ? $"{api.Code} {api.Key}" : e.GetType().Name;

		/// <summary>
		/// Stores the value and raises the calling property's name only when the value differs by
		/// the default comparer; the return tells whether it changed.
		/// </summary>
		bool Set<T>(ref T backing, T value, [CallerMemberName] string? name = null)
		{
			if (EqualityComparer<T>.Default.Equals(backing, value)) return false;
			backing = value;
			Raise(name);
			return true;
		}

		/// <summary>
		/// A null name signals that every property changed.
		/// </summary>
		void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
