using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using PelraTia.App.Services;

namespace PelraTia.App.UI;

/// <summary>
/// Tracks a box's text composition for its <see cref="OwnedText"/>: a composition is marked as
/// running when it starts, and ended when it ends, when the box loses focus, or when the box is
/// unloaded. Each end queues a redraw on the box's dispatcher.
/// </summary>
internal static class OwnedBox
{
    /// <param name="text">the panel's own write-through; one per box</param>
    /// <param name="redraw">run once a composition has ended</param>
    public static void Watch(TextBox box, OwnedText text, Action redraw)
    {
        // Only starting a composition sets the flag; every path that clears it goes through End,
        // so each clear also redraws.
        box.TextCompositionStarted += (_, _) => text.Composing = true;
        box.TextCompositionEnded += (_, _) => End();
        // Focus loss and unload end a composition that never raised its own end event, so the
        // model is not held back from the box for good.
        box.LostFocus += (_, _) => { if (text.Composing) End(); };
        box.Unloaded += (_, _) => { if (text.Composing) End(); };

        void End()
        {
            text.Composing = false;
            // The redraw is queued rather than run here, so it comes after the composition event
            // has finished; it is lost if TryEnqueue fails.
            box.DispatcherQueue.TryEnqueue(() => { redraw(); });
        }
    }
}
