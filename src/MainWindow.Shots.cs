using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;
using Windows.Graphics;

namespace PelraTia.App;

/// <summary>
/// What the screenshot pass (<see cref="Shots"/>, "--shots") does to the window beyond reading it:
/// its size, the account menu, the input form's own pick, a dialog put up without waiting, and
/// which fixed controls a narrow window cuts off.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The width the pass draws the window at unless a shot asks for another, in effective pixels.</summary>
    private const int ShotsWidth = 900;

    /// <summary>The height the pass draws the window at, in effective pixels.</summary>
    private const int ShotsHeight = 820;

    /// <summary>
    /// Puts the window up at the pass's size and returns what the pictures are taken of: the
    /// window's content.
    /// </summary>
    internal FrameworkElement? PrepareForShots()
    {
        BringToFront("the screenshot pass");
        ResizeForShots(null);
        return Content as FrameworkElement;
    }

    /// <summary>
    /// Makes the window's content <paramref name="width"/> effective pixels wide, or the pass's
    /// normal width for null; the height stays the pass's.
    /// </summary>
    internal void ResizeForShots(int? width)
    {
        // The pass turns the floor off before its first resize; the window lets go of it here.
        HoldFloor();
        double scale = Content?.XamlRoot?.RasterizationScale ?? 1.0;
        AppWindow.ResizeClient(new SizeInt32(
            (int)Math.Round((width ?? ShotsWidth) * scale), (int)Math.Round(ShotsHeight * scale)));
    }

    /// <summary>
    /// The shown buttons and boxes that the window does not hold whole: reaching past its right
    /// edge, or drawn narrower than they ask to be. Empty when everything fits.
    /// </summary>
    internal IReadOnlyList<string> CutOffForShots()
    {
        if (Content is not FrameworkElement root) return [];
        var cut = new List<string>();
        Walk(root);
        return cut;

        void Walk(DependencyObject parent)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                if (VisualTreeHelper.GetChild(parent, i) is not FrameworkElement child
                    || child.Visibility != Visibility.Visible || child.ActualWidth <= 0) continue;
                if (child is ButtonBase or ComboBox or RadioButtons or ToggleSwitch)
                {
                    double right = child.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(child.ActualWidth, 0)).X;
                    if (right > root.ActualWidth + 0.5)
                        cut.Add($"{Named(child)} past the edge by {right - root.ActualWidth:0}");
                    else if (child.ActualWidth < child.DesiredSize.Width - child.Margin.Left - child.Margin.Right - 0.5)
                        cut.Add($"{Named(child)} {child.ActualWidth:0} of {child.DesiredSize.Width - child.Margin.Left - child.Margin.Right:0}");
                    // A control's own parts are its own; what counts is the control whole.
                    continue;
                }
                Walk(child);
            }
        }

        static string Named(FrameworkElement e) =>
            e.GetType().Name + (e.Name.Length > 0 ? " " + e.Name
                : e is ContentControl { Content: string text } ? " '" + text + "'" : "");
    }

    /// <summary>Opens the account menu as a click on its button would.</summary>
    internal void OpenAccountMenuForShots() => AccountMenuButton.Flyout?.ShowAt(AccountMenuButton);

    /// <summary>Closes the account menu, open or not.</summary>
    internal void CloseAccountMenuForShots() => AccountMenuButton.Flyout?.Hide();

    /// <summary>
    /// Picks an input form on the switch itself, as a person's click does, so the pick goes
    /// through the switch's own handler to the model. The switch is cleared first, unseen by the
    /// handler, so picking the form it already shows still counts as a pick.
    /// </summary>
    internal void PickInputFormForShots(string form)
    {
        int index = Array.IndexOf(InputForm.Forms, form);
        if (index < 0) return;
        _syncingInputForm = true;
        InputFormRadios.SelectedIndex = -1;
        _syncingInputForm = false;
        InputFormRadios.SelectedIndex = index;
    }

    /// <summary>Puts a dialog up through the window's one dialog door, without waiting for it.</summary>
    internal void ShowForShots(ContentDialog dialog) => _ = ShowOther(dialog, "the screenshot pass");
}
