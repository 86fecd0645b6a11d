using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;

namespace PelraTia.App;

/// <summary>
/// The browser sign-in, as the window shows it while the model asks for one: a line, the button
/// that opens the sign-in page, the wait for the browser, the last failure and the purchase line.
/// Its close is the person's cancel unless the model closed it (<see cref="CloseByModel"/>); the
/// window decides which with DialogRules.
/// </summary>
public sealed class SignInDialog : ContentDialog
{
    private readonly AppModel _model;
    private readonly Button _start;
    private readonly StackPanel _waiting;
    private readonly ProgressRing _ring;
    private readonly TextBlock _error;
    private readonly StackPanel _purchase;

    /// <summary>
    /// Set before the model's Hide, so the Closed that follows already reads it and the close is
    /// not taken for a cancel.
    /// </summary>
    public bool ClosedByModel { get; private set; }

    public SignInDialog(AppModel model)
    {
        _model = model;
        Brush secondary = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        StackPanel body = new() { Spacing = 12, MinWidth = 320 };
        body.Children.Add(new TextBlock { Text = model.T("signin_body"), TextWrapping = TextWrapping.Wrap });

        _start = new Button
        {
            Content = model.T("signin_start_button"),
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        // Start catches its own failures into ErrorKey, so nothing is left to observe here.
        _start.Click += (_, _) => _ = _model.SignIn.Start();
        body.Children.Add(_start);

        _ring = new ProgressRing { Width = 20, Height = 20, IsActive = false };
        _waiting = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _waiting.Children.Add(_ring);
        _waiting.Children.Add(new TextBlock
        {
            Text = model.T("signin_waiting"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = secondary,
        });
        body.Children.Add(_waiting);

        _error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        };
        body.Children.Add(_error);

        _purchase = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _purchase.Children.Add(new TextBlock
        {
            Text = model.T("signin_purchase_line"),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = secondary,
        });
        HyperlinkButton buy = new() { Content = model.T(model.PurchaseEntryKey) };
        buy.Click += (_, _) => _model.OpenPurchasePage();
        _purchase.Children.Add(buy);
        body.Children.Add(_purchase);

        Title = Typesetting.DialogTitle(model.T("signin_title"));
        Content = body;
        CloseButtonText = SystemStrings.Cancel;
        DefaultButton = ContentDialogButton.None;

        // Followed only while up: a dialog that never showed, or was parked and dropped, leaves
        // no handler behind on the flow.
        Opened += (_, _) => { _model.SignIn.PropertyChanged += OnSignInChanged; Sync(); };
        Closed += (_, _) => _model.SignIn.PropertyChanged -= OnSignInChanged;
        Sync();
    }

    /// <summary>
    /// The model no longer asks (signed in, or the engine stopped asking): close without this
    /// counting as the person's cancel.
    /// </summary>
    public void CloseByModel()
    {
        ClosedByModel = true;
        Hide();
    }

    private void OnSignInChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The flow raises from the thread its caller is on; the controls are the window's.
        if (DispatcherQueue.HasThreadAccess) Sync();
        else DispatcherQueue.TryEnqueue(Sync);
    }

    private void Sync()
    {
        SignInFlow flow = _model.SignIn;
        bool waiting = flow.Step == SignInFlow.StepKind.Waiting;
        // A second click while the browser is out would start the attempt over under the person.
        _start.IsEnabled = !waiting;
        _waiting.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        _ring.IsActive = waiting;
        _error.Text = flow.ErrorKey is { } key ? _model.T(key) : "";
        _error.Visibility = flow.ErrorKey is null ? Visibility.Collapsed : Visibility.Visible;
        _purchase.Visibility = PurchaseLink.ShowsInSignIn(PurchaseLink.IsOn, flow.Step) ? Visibility.Visible : Visibility.Collapsed;
    }
}
