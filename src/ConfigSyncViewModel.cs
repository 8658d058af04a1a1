/*
 * Backs a sync settings window. The constructor sets the starting look: full opacity, the green
 * brush from the given resource dictionary, sync and cancel buttons shown and the close button
 * hidden. It also stamps SyncTime and reads the stored "Sync" setting to pick which selection flag
 * starts true. Most properties are plain fields that raise PropertyChanged through ViewModelBase
 * on every set, even when the value is unchanged. DaldavelSelection and RevitSelection act as a
 * radio pair: setting one true clears the other, while setting one false can leave both false. The
 * pro-feature values are computed from ConfigurationManager on each read.
 */
using System.Windows;
using System.Windows.Media;
using ObveRa.Common;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    public class ConfigSyncViewModel : ViewModelBase
    {
        private string buttonProcess;
        private string syncTime;
        private bool _canCloseWindow;
        private Visibility cancelButtonVisibility;
        private Visibility syncButtonVisibility;
        private Visibility closeButtonVisibility;
        private SolidColorBrush brushColorSync;
        private bool _daldavelSelection;
        private bool _revitSelection;
        private double opacitySync;
        private double opacityRevitSelection;

        /// <summary>
        /// Created once per view model and never replaced, so bindings to its members can be set up
        /// once.
        /// </summary>
        public MhFieldsConfigViewModel MhFields { get; } = new MhFieldsConfigViewModel();
        public ConfigSyncViewModel(ResourceDictionary dictionary)
        {
            OpacitySync = 1.0;
            // The resource under this key must be a SolidColorBrush; an entry of any other type
            // makes this cast throw InvalidCastException.
            BrushColorSync = (SolidColorBrush)dictionary["GreenColour"];
            SyncButtonVisibility = Visibility.Visible;
            CancelButtonVisibility = Visibility.Visible;
            // Hidden rather than Collapsed, so the close button keeps its layout space while it is
            // invisible.
            CloseButtonVisibility = Visibility.Hidden;
            SyncTime = EpochHelper.GetElapsedSinceEpoch();
            CanCloseWindow = true;
            // Only the exact, case-sensitive value "Daldavel" selects Daldavel; null, empty or any
            // other text falls back to Revit, so exactly one direction starts selected.
            string sync = SettingsConfig.GetValue("Sync");
            if (!string.IsNullOrEmpty(sync) && sync == "Daldavel")
            {
                DaldavelSelection = true;
            }
            else
            {
                // Only one flag is set here, so the setter's clearing branch has nothing to clear
                // and exactly one flag is true after construction.
                RevitSelection = true;
            }
        }
        /// <summary>
        /// Like the other plain properties in this class, the setter raises PropertyChanged on
        /// every assignment, with no equality check.
        /// </summary>
        public string ButtonProcess
        {
            get { return buttonProcess; }
            set
            {
                buttonProcess = value;
                OnPropertyChanged("ButtonProcess");
            }
        }
        public string SyncTime
        {
            get { return syncTime; }
            set
            {
                syncTime = value;
                OnPropertyChanged("SyncTime");
            }
        }
        public bool CanCloseWindow
        {
            get => _canCloseWindow;
            set
            {
                _canCloseWindow = value;
                OnPropertyChanged("CanCloseWindow");
            }
        }

        public Visibility CancelButtonVisibility
        {
            get { return cancelButtonVisibility; }
            set
            {
                cancelButtonVisibility = value;
                OnPropertyChanged("CancelButtonVisibility");
            }
        }

        public Visibility SyncButtonVisibility
        {
            get { return syncButtonVisibility; }
            set
            {
                syncButtonVisibility = value;
                OnPropertyChanged("SyncButtonVisibility");
            }
        }
        public Visibility CloseButtonVisibility
        {
            get { return closeButtonVisibility; }
            set
            {
                closeButtonVisibility = value;
                OnPropertyChanged("CloseButtonVisibility");
            }
        }
        public SolidColorBrush BrushColorSync
        {
            get { return brushColorSync; }
            set
            {
                brushColorSync = value;
                OnPropertyChanged("BrushColorSync");
            }
        }
        public double OpacitySync
        {
            get { return opacitySync; }
            set
            {
                opacitySync = value;
                OnPropertyChanged(nameof(OpacitySync));
            }
        }
        public double OpacityRevitSelection
        {
            get { return opacityRevitSelection; }
            set
            {
                opacityRevitSelection = value;
                OnPropertyChanged(nameof(OpacityRevitSelection));
            }
        }
        public bool DaldavelSelection
        {
            get => _daldavelSelection;
            set
            {
                // Returning early on an equal value stops duplicate notifications when the pair is
                // already in the requested state.
                if (_daldavelSelection == value)
                    return;

                _daldavelSelection = value;
                OnPropertyChanged(nameof(DaldavelSelection));

                // The other flag is cleared through its field, not its setter, so that setter's
                // own clearing branch never runs back into this one; its notification is raised by
                // hand instead. For example, with RevitSelection true, setting DaldavelSelection
                // true leaves DaldavelSelection true and RevitSelection false and raises both
                // notifications.
                if (value && _revitSelection)
                {
                    _revitSelection = false;
                    OnPropertyChanged(nameof(RevitSelection));
                }
            }
        }

        /// <summary>
        /// Mirror of DaldavelSelection: true clears Daldavel, false clears nothing.
        /// </summary>
        public bool RevitSelection
        {
            get => _revitSelection;
            set
            {
                if (_revitSelection == value)
                    return;

                _revitSelection = value;
                OnPropertyChanged(nameof(RevitSelection));

                // Clears the partner only when this flag turns true; setting it false leaves
                // DaldavelSelection unchanged, so both may end up false.
                if (value && _daldavelSelection)
                {
                    _daldavelSelection = false;
                    OnPropertyChanged(nameof(DaldavelSelection));
                }
            }
        }

        // --- Pro Feature Gating ---
        public bool IsProEnabled => ConfigurationManager.SelectedProjectProFeaturesEnabled;
        /// <summary>
        /// Collapsed when the selected project has pro features, so the badge shows only for
        /// projects without them. This class raises no change notification for this value or
        /// IsProEnabled, so a binding sees a new value only when it reads again.
        /// </summary>
        public Visibility ProBadgeVisibility =>
            ConfigurationManager.SelectedProjectProFeaturesEnabled ? Visibility.Collapsed : Visibility.Visible;

        private string _keynotePathErrorMessage;
        public string KeynotePathErrorMessage
        {
            get => _keynotePathErrorMessage;
            // The setter has no equality check, so assigning the same message still notifies.
            set { _keynotePathErrorMessage = value; OnPropertyChanged(nameof(KeynotePathErrorMessage)); }
        }
    }
    
}
