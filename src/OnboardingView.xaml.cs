using System;
using System.Linq;
using System.Threading.Tasks;
using global::Windows.Graphics.Imaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using PelraTia.App.Services;
using WinRT.Interop;

namespace PelraTia.App
{
    /// <summary>
    /// The onboarding flow: pick where your writing is, do a short
    /// live writing round, then the upload -> training wait -> all-set
    /// close. Every moment runs the matching contract in OnboardingModel.
    /// </summary>
    public sealed partial class OnboardingView : UserControl
    {
        private string _source;

        // The source the current style's last training confirmed from.
        private string _shotsSourceSeen;

        // The shared app snapshot: tier and reach the usage notices
        // consult.
        private AppModel _app;

        /// <summary>
        /// The model whose contracts each onboarding moment runs, per the class summary.
        /// </summary>
        private OnboardingModel _m;

        /// <summary>
        /// Dialogs go through this delegate, not a direct ShowAsync call, so the hook can be
        /// swapped. The default turns the WinRT operation into a Task so callers can await the
        /// button result.
        /// </summary>
        private Func<ContentDialog, Task<ContentDialogResult>> _showDialog =
            dialog => dialog.ShowAsync().AsTask();

        // Set while view code mirrors the editor state. Only the human's
        // gesture counts as a session edit.
        private bool _settingEditor;

        // Text of the writing editor.
        private readonly OwnedText _editorText;

        // Text of the paste box.
        private readonly OwnedText _pasteText;

        // Phase this control last rendered.
        private OnbPhase? _shownPhase;

        // Opening the allowance consent page comes back for the post-
        // consent check. Never persisted.
        private bool _startOpensConsent;

        // Guards the use-stored checkbox handler while the layout is
        // synced from the flags.
        private bool _syncingUseStored;

        // Exit offered when training is refused.
        private Action _refusedExit;

        private static Brush Theme(string key)
        {
            // The key must name a Brush in the application resources, or the cast fails. Resolving
            // it at each call lets callers ask by name rather than hold a brush.
            return (Brush)Application.Current.Resources[key];
        }
    }
}
