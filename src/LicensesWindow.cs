using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;

namespace PelraTia.App;

/// <summary>
/// Every bundled notice in a window of its own, the same content as MainWindow's LicensesDialog: the
/// intro line above one read-only, copyable text. A window rather than a ContentDialog, which would
/// take the main window's one dialog slot. One at a time: asking again brings the open one forward.
/// </summary>
public static class LicensesWindow
{
    static Window? _open;

    /// <summary>UI thread.</summary>
    public static void ShowOnce(AppModel model)
    {
        if (_open is { } open)
        {
            if (open.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
            open.Activate();
            return;
        }
        try
        {
            TextBox box = new()
            {
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas"), FontSize = 12, Language = "en",
                Text = Notices.Read(),
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
            Grid.SetRow(box, 1);

            Grid root = new()
            {
                Padding = new Thickness(24), RowSpacing = 12, Language = AppLanguage.TypesettingTag,
                Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"],
            };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(new TextBlock { Text = model.T("licenses_intro"), TextWrapping = TextWrapping.Wrap });
            root.Children.Add(box);

            Window window = new() { Title = model.T("menu_licenses"), Content = root };
            var icon = Path.Combine(AppPaths.AppDir, "PelraTia.ico");
            if (File.Exists(icon)) window.AppWindow.SetIcon(icon);
            window.Closed += (_, _) => _open = null;
            _open = window;
            window.Activate();
            NativeLog.Write("licenses: the notices' window is open");
        }
        catch (Exception e)
        {
            _open = null;
            NativeLog.Write($"licenses: the notices' window could not be opened ({e.GetType().Name}: {e.Message})");
        }
    }
}
