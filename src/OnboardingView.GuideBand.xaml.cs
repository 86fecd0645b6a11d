using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using PelraTia.App.Services;

namespace PelraTia.App;

public sealed partial class OnboardingView
{
	// Hidden from the accessibility tree; the surrounding element carries the spoken text.
	private static void Raw(DependencyObject element)
		=> AutomationProperties.SetAccessibilityView(element, AccessibilityView.Raw);

	// The band shows as many names as its width allows, so only a width change picks
	// the variant again.
	private void WireGuide()
	{
		BandPanel.SizeChanged += (_, e) =>
		{
			// Height-only changes and sub-pixel jitter are ignored, since only width decides which
			// variant fits.
			if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5) ChooseBand();
		};
	}

	// Rebuilt only when a step's state or the wording changes; otherwise the cached
	// variants are reused and only the fitting one is picked.
	private void SyncBand(OnboardingModel m, Strings c, AppModel app)
	{
		var band = m.Band(app.Training.IsDone, app.Training.IsFailed);
		BandPanel.Visibility = Vis(band is not null);
		// Clearing the key makes the band rebuild once a band exists again, instead of matching a
		// stale key.
		if (band is null) { _bandBuilt = ""; _bandShown = -1; BandHost.Child = null; return; }
		// The key holds every step's state and both translated strings, so a change of wording or
		// language rebuilds the band even when no state has changed.
		var key = c.Language + "|" + string.Join("|", GuideRules.AllSteps.Select(
			step => $"{(int)step}:{(int)band.State(step)}:{c.T(GuideRules.StepNameKey(step))}:{c.T(GuideRules.StepStateKey(band.State(step)))}"));
		if (key != _bandBuilt) { _bandBuilt = key; BuildBand(band, c); }
		ChooseBand();
		var line = m.BandProgressLine;
		BandProgress.Text = line ?? "";
		BandProgress.Visibility = Vis(line is not null);
	}

	// Full names, then just the current step's name, then none.
	private enum BandNames { All, Current, None }

	private void BuildBand(GuideRules.Band band, Strings c)
	{
		// All three variants are built up front, in the order of BandNames, so that _bandRows and
		// _bandWidths are indexed by the enum value.
		foreach (var level in new[] { BandNames.All, BandNames.Current, BandNames.None })
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			foreach (var step in GuideRules.AllSteps)
			{
				var state = band.State(step);
				// A connector goes before every step except Use, which is taken to be the first
				// step; it is faint when it leads into an upcoming step.
				if (step != GuideRules.Step.Use) row.Children.Add(BandLink(state == GuideRules.StepState.Upcoming));
				row.Children.Add(BandStep(step, state, c,
					level == BandNames.All
						|| (level == BandNames.Current && state is GuideRules.StepState.Current or GuideRules.StepState.Failed)));
			}
			_bandRows[(int)level] = row;
			BandHost.Child = row;
			// Each row is attached to the host before measuring and measured with unbounded space,
			// so its desired width is its natural single-line width, not one squeezed by the
			// panel.
			row.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
			_bandWidths[(int)level] = row.DesiredSize.Width;
		}
		// Detached again so that ChooseBand does the attaching; resetting _bandShown makes its
		// early return miss and forces the pick.
		BandHost.Child = null;
		_bandShown = -1;
	}

	private void ChooseBand()
	{
		// Row 0 is set only by BuildBand, so null means no band has been built yet.
		if (_bandRows[0] is null) return; // not laid out yet
		var width = BandPanel.ActualWidth;
		var fits = 2;
		// Before layout the width is zero, so the full-names row is shown rather than falling
		// through to the narrowest one.
		if (width <= 0) fits = 0;
		else for (var level = 0; level < 3; level++)
		{
			// The first variant whose measured width fits wins, widest first; the 0.5 slack
			// absorbs rounding between the measured and the actual width. If none fits, the
			// numbers-only row (level 2) is kept even though it overflows.
			if (_bandWidths[level] <= width + 0.5) { fits = level; break; }
		}
		// A rebuild replaces the rows, so the same index can point at a new row; comparing the
		// child as well keeps a stale row from staying on screen.
		if (_bandShown == fits && ReferenceEquals(BandHost.Child, _bandRows[fits])) return;
		_bandShown = fits;
		BandHost.Child = _bandRows[fits];
	}

	private static UIElement BandLink(bool upcoming)
	{
		var line = new Rectangle { Width = 14, Height = 1, VerticalAlignment = VerticalAlignment.Center, Fill = Theme("TextFillColorSecondaryBrush"), Opacity = upcoming ? 0.2 : 0.5 };
		Raw(line);
		return line;
	}

	private static StackPanel BandStep(GuideRules.Step step, GuideRules.StepState state, Strings c, bool showName)
	{
		var name = c.T(GuideRules.StepNameKey(step));
		var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
		box.Children.Add(BandMark(step, state));
		if (showName)
		{
			var tb = new TextBlock { Text = name, MaxLines = 1, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center, FontWeight = state is GuideRules.StepState.Current or GuideRules.StepState.Failed ? FontWeights.SemiBold : FontWeights.Normal,
				Foreground = Theme(state is GuideRules.StepState.Current or GuideRules.StepState.Failed ? "TextFillColorPrimaryBrush" : state == GuideRules.StepState.Upcoming ? "TextFillColorSecondaryBrush" : "TextFillColorTertiaryBrush") };
			Raw(tb);
			box.Children.Add(tb);
		}
		// The spoken name always carries the step number, name and state, even in variants that
		// hide the name, so a screen reader hears the same thing at any width.
		AutomationProperties.SetName(box, $"{(int)step} {name}{c.SpokenStop}{c.T(GuideRules.StepStateKey(state))}");
		AutomationProperties.SetAccessibilityView(box, AccessibilityView.Content);
		AutomationProperties.SetAutomationId(box, "guide-step-" + (int)step);
		return box;
	}

	// Upcoming is the quiet numbered circle; done is the same circle ticked;
	// current stands out filled; failed carries the alert colour and a "!" so colour-blind
	// users get the content of it too.
	private static Grid BandMark(GuideRules.Step step, GuideRules.StepState state)
	{
		var current = state == GuideRules.StepState.Current;
		var done = state == GuideRules.StepState.Done;
		var failed = state == GuideRules.StepState.Failed;
		var mark = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
		mark.Children.Add(new Ellipse
		{
			Fill = Theme(failed ? "SystemFillColorCriticalBrush" : current ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush"),
			Opacity = current || failed ? 1 : (done ? 0.28 : 0.12)
		});
		// Failed takes precedence over done; the number is shown only for current and upcoming
		// steps.
		if (failed)
		{
			mark.Children.Add(new TextBlock { Text = "!", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
		}
		else if (done)
		{
			mark.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 11, Foreground = Theme("TextFillColorPrimaryBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
		}
		else
		{
			mark.Children.Add(new TextBlock
			{
				Text = ((int)step).ToString(CultureInfo.InvariantCulture),
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				Foreground = Theme(current ? "TextOnAccentFillColorPrimaryBrush" : "TextFillColorTertiaryBrush"),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			});
		}
		Raw(mark);
		return mark;
	}

	// The collecting page's lead line — null for a use that has no guide.
	private static string? CollectLine(string? useId, Strings c)
		=> GuideRules.UseGuideFor(useId) is { } guide ? c.T(guide.CollectKey) : null;

	private static string WriteDesc(OnboardingModel m, Strings c)
	{
		var writeKey = Units.Key("route_write_desc", m.UnitTable.Unit);
		// Falls back to the unit-neutral wording when no text exists for this unit.
		if (!c.Has(writeKey)) writeKey = "route_write_desc";
		// Without an expected piece count, one piece is assumed.
		return c.Fill(writeKey, ("target", Fmt.Count(m.Target)), ("pieces", Fmt.Count(m.ExpectedPieces ?? 1)));
	}

	private static string UploadDesc(OnboardingModel m, Strings c)
		=> m.UploadDescFloor ?? c.Fill(Units.Key("route_upload_desc", m.UnitTable.Unit),
			("min_any", Fmt.Count(m.MinAny)), ("min_full", Fmt.Count(m.Upload.MinFull)));

	// The ways the use's guide recommends; none when the use has no guide.
	private static IReadOnlyList<GuideRules.Way> Recommended(OnboardingModel m)
		=> GuideRules.UseGuideFor(m.Use)?.Recommended ?? Array.Empty<GuideRules.Way>();

	// "Recommended" as a pill: a round tint of the accent behind the text.
	private static UIElement RecommendedMark(string text)
	{
		var mark = new Grid { VerticalAlignment = VerticalAlignment.Center };
		mark.Children.Add(new Border { Background = Theme("AccentFillColorDefaultBrush"), Opacity = 0.16, CornerRadius = new CornerRadius(11) });
		mark.Children.Add(new TextBlock { Text = text, Margin = new Thickness(9, 3, 9, 3), Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] });
		return mark;
	}

	// The picture source is remembered only while the upload page is on screen.
	private void ForgetSourceOutsideUpload(OnboardingModel m)
	{
		// Keeps the choice while on the upload page; elsewhere it drops the choice and the built
		// steps, so returning starts fresh.
		if (m.Phase == OnbPhase.Upload || _source is null) return;
		_source = null;
		_stepsBuilt = "";
	}

	private void SyncSourceChooser(OnboardingModel m, Strings c)
	{
		// A source set by the model is taken over as the chosen one.
		if (m.ShotsSource != _shotsSourceSeen)
		{
			_shotsSourceSeen = m.ShotsSource;
			_source = m.ShotsSource;
			// Clearing the key forces the steps to rebuild for the new source.
			_stepsBuilt = "";
		}
		var items = GuideRules.ShownSources;
		SourcePanel.Visibility = Vis(items.Count > 0);
		if (items.Count == 0) return;
		SourcePrompt.Text = c.T("upload_source_prompt");
		AutomationProperties.SetHeadingLevel(SourcePrompt, AutomationHeadingLevel.Level3);
		SourceSkipNote.Text = c.T("upload_source_skip_note");
		SourceOtherNote.Text = c.T("upload_source_other_note");
		// The buttons are rebuilt only when the offered sources or their names change; otherwise
		// the existing toggles are kept and only their checked state is set.
		var key = c.Language + "|" + string.Join("|", items.Select(i => i.Id + ":" + c.T(i.NameKey)));
		if (key != _sourcesBuilt)
		{
			_sourcesBuilt = key;
			// Old toggles are dropped with the old panel, so the id map only holds the buttons on
			// screen.
			_sourceButtons.Clear();
			var wrap = new AdaptiveWrapPanel { MinItemWidth = 150, Gap = 8 };
			foreach (var item in items)
			{
				var id = item.Id;
				var toggle = new ToggleButton
				{
					Content = new TextBlock { Text = c.T(item.NameKey), TextWrapping = TextWrapping.Wrap },
					HorizontalAlignment = HorizontalAlignment.Stretch,
					VerticalAlignment = VerticalAlignment.Stretch,
					HorizontalContentAlignment = HorizontalAlignment.Left,
					Padding = new Thickness(10, 7, 10, 7)
				};
				AutomationProperties.SetAutomationId(toggle, "upload-source-" + id);
				toggle.Click += (_, _) =>
				{
					// Not the ToggleButton's own IsChecked: Click already toggled it,
					// so reading it back here would undo the pick.
					_source = _source == id ? null : id;
					// A re-sync sets IsChecked on every toggle, which also unchecks the previously
					// chosen one, so exactly one or none stays checked.
					if (_m is { } current) SyncSourceChooser(current, current.Copy);
				};
				_sourceButtons[id] = toggle;
				wrap.Children.Add(toggle);
			}
			SourceButtonsHost.Child = wrap;
		}
		var chosen = _source;
		// A source that is no longer offered is silently not chosen.
		if (chosen is not null && items.All(i => i.Id != chosen)) _source = null;
		foreach (var (id, toggle) in _sourceButtons) toggle.IsChecked = id == _source;
		SyncSourceSteps(c, items);
	}

	// Nothing chosen yet: no steps shown.
	private void SyncSourceSteps(Strings c, IReadOnlyList<GuideRules.SourceChoice> items)
	{
		var item = items.FirstOrDefault(i => i.Id == _source);
		SourceSteps.Visibility = Vis(item is not null);
		if (item is null) { _stepsBuilt = ""; return; }
		// The guide page's link, where there is one for this source.
		var guideAnchor = GuideRules.MoreAnchor(item, StartPage.GuideLinkEnabled);
		// The key covers every string and flag the steps use, so a change of language, guide link
		// or paste option rebuilds them.
		var key = c.Language + "|" + item.Id + "|" + c.T(item.NameKey) + "|" + string.Join("|", item.StepKeys.Select(c.T))
			+ "|" + item.PasteRedirect + "|" + (guideAnchor ?? "") + "|" + c.T("upload_source_open_paste") + "|" + c.T("guide_page_more");
		if (key == _stepsBuilt) return;
		_stepsBuilt = key;
		SourceStepsBody.Children.Clear();
		SourceStepsBody.Children.Add(new TextBlock { Text = c.T(item.NameKey), Style = (Style)Resources["StrongText"] });
		var number = 0;
		foreach (var stepKey in item.StepKeys)
		{
			number++;
			var line = new Grid { ColumnSpacing = 8 };
			line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			// Numbers start at 1 and are written with the invariant culture, so they don't change
			// with the locale; they are hidden from narration, since the list order carries them.
			var mark = new TextBlock { Text = number.ToString(CultureInfo.InvariantCulture) + ".", Style = (Style)Resources["SecondaryText"] };
			Raw(mark);
			line.Children.Add(mark);
			var text = new TextBlock { Text = c.T(stepKey), TextWrapping = TextWrapping.Wrap };
			Grid.SetColumn(text, 1);
			line.Children.Add(text);
			SourceStepsBody.Children.Add(line);
		}
		// A button that opens the paste section and the guide link, where they apply.
		if (item.PasteRedirect || guideAnchor is not null)
		{
			var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 2, 0, 0) };
			if (item.PasteRedirect)
			{
				var open = new Button { Content = c.T("upload_source_open_paste") };
				AutomationProperties.SetAutomationId(open, "upload-source-open-paste");
				open.Click += (_, _) => PasteExpander.IsExpanded = true;
				links.Children.Add(open);
			}
			if (guideAnchor is not null)
			{
				links.Children.Add(new HyperlinkButton
				{
					Content = c.T("guide_page_more"),
					NavigateUri = new Uri(StartPage.Url(guideAnchor)),
					Padding = new Thickness(0)
				});
			}
			SourceStepsBody.Children.Add(links);
		}
	}

	// Only while success is on screen, and disabled while sending.
	private void SyncAnotherUse(OnboardingModel m, AppModel app)
	{
		// Shown only once training is done and the model offers another use for that completion
		// time.
		var shown = app.Training.IsDone && m.OffersAnotherUse(app.Training.DoneAt);
		TrainAnotherButton.Visibility = Vis(shown);
		if (!shown) return;
		TrainAnotherButton.Content = m.Copy.T("train_another_use");
		// Kept visible but disabled while sending, so the layout doesn't jump.
		TrainAnotherButton.IsEnabled = !m.Sending;
	}

	// The result page's "Train for another use".
	private void OnTrainAnother(object sender, RoutedEventArgs e)
	{
		if (_m is { } m) m.StartNewSession();
	}

	/// <summary>Test seam: which band variant is shown ("no band" when hidden),
	/// chosen by available width alone.</summary>
	internal string? BandForShots()
	{
		if (BandPanel.Visibility != Visibility.Visible) return "no band";
		// -1 means no variant has been attached since the last build or clear.
		return _bandShown switch
		{
			(int)BandNames.All => "all names",
			(int)BandNames.Current => "the current name",
			(int)BandNames.None => "numbers only",
			_ => "not laid out yet"
		};
	}

	internal bool BandProgressShownForShots => BandProgress.Visibility == Visibility.Visible;

	/// <summary>Test seam: whether training for another use is offered.</summary>
	internal bool AnotherButtonShownForShots => TrainAnotherButton.Visibility == Visibility.Visible;

	/// <summary>Which failed-step way is shown: retry, add writing, start over, or the
	/// refused panel itself ("refused", "+exit" once its own way out is present too).</summary>
	internal string FailedWayShownForShots
	{
		get
		{
			// Checked in a fixed order, so when several ways are visible the first one is
			// reported.
			if (TrainRetryButton.Visibility == Visibility.Visible) return "retry";
			if (TrainAddWritingButton.Visibility == Visibility.Visible) return "add-writing";
			if (TrainStartOverButton.Visibility == Visibility.Visible) return "start-over";
			if (TrainRefusedPanel.Visibility != Visibility.Visible) return "none";
			return "refused" + (TrainRefusedExitButton.Visibility == Visibility.Visible ? "+exit" : "");
		}
	}

	/// <summary>Test seam: the failed-page offer has its own button.</summary>
	internal bool ReconnectShownForShots => ReconnectButton.Visibility == Visibility.Visible;

	/// <summary>Test seam: which route buttons are marked disabled, in order.</summary>
	internal string RouteMarksForShots()
		=> string.Join("+", RouteButtons.Children.OfType<Button>().Where(IsMarked).Select(b => b.Tag as string ?? "?"));
}
