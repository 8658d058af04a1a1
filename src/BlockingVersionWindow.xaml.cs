using System;
using System.Windows;
using ObveRa.Common.UpdateVersion;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    /// <summary>
    /// Hard gate shown when the installed addin is no longer supported.
    /// No "continue" path — the only way out is to update or quit Revit.
    /// </summary>
    public partial class BlockingVersionWindow : Window
    {
        #region FIELDS
        private readonly string _downloadUrl;
        private readonly string _releaseNotesUrl;
        /// <summary>Set to true only when we explicitly intend to allow the dialog to close (e.g. Update Now success).</summary>
        private bool _allowClose = false;
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Fields are assigned before InitializeComponent and the visibility check below, because
        /// EffectiveReleaseNotesUrl reads them.
        /// </summary>
        public BlockingVersionWindow(string message, string downloadUrl, string releaseNotesUrl)
        {
            _downloadUrl = downloadUrl;
            _releaseNotesUrl = releaseNotesUrl;

            InitializeComponent();

            // Index 0 requires the XAML to declare at least one merged dictionary, and
            // InitializeComponent must already have loaded it.
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);

            labelMessage.Text = string.IsNullOrWhiteSpace(message)
                ? "This version of the Daldavel addin is no longer supported."
                : message;

            // Only show the Release Notes link if we actually have a URL to point it at.
            ReleaseNotesButton.Visibility = string.IsNullOrWhiteSpace(EffectiveReleaseNotesUrl()) ? Visibility.Collapsed : Visibility.Visible;

            // Same Revit parenting + centering as the other update windows.
            RevitWindowHelper.AttachOwnerToRevit(this);
            Loaded += (_, __) => RevitWindowHelper.CenterOverRevit(this);
        }

        private string EffectiveReleaseNotesUrl()
        {
            if (!string.IsNullOrWhiteSpace(_releaseNotesUrl)) return _releaseNotesUrl;
            // The configured fallback may itself be blank, in which case the Release Notes button
            // stays collapsed.
            return Common.ConfigurationManager.ReleaseNotion;
        }
        #endregion

        #region OVERRIDES
        /// <summary>
        /// Title-bar Close, Alt+F4 and any other close attempt are silently intercepted unless
        /// we explicitly opt in via <see cref="_allowClose"/>. The user can only quit through the
        /// "Quit Revit" button or after a successful install/launch.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Hide does not raise Closing, so the download flow can hide the gate without passing
            // this guard.
            if (!_allowClose)
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }
        #endregion

        #region DOWNLOAD FLOW
        private async System.Threading.Tasks.Task<string> PrepareAndDownloadAsync()
        {
            string downloadDirectoryPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DaldavelInstaller");
            // The folder is created first and then emptied, so each download lands in a folder
            // without files from earlier runs.
            DirectoryUtils.CreateDirectoryIfNotExists(downloadDirectoryPath);
            DirectoryUtils.DeleteFilesInDirectoyy(downloadDirectoryPath);

            return await DownloadFile.DownloadFromUrlWithProgressAsync(_downloadUrl, downloadDirectoryPath);
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// Update Now: hide the gate, download the MSI, then hand off to the OS installer.
        /// On success we close this window and let Revit shut down. If the download fails we
        /// re-show the window so the user still has only the two choices this gate offers.
        /// </summary>
        private async void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Hide();
                string fileLocation = await PrepareAndDownloadAsync();
                // A null or empty path counts as failure and falls through to Show below, the same
                // as an exception.
                if (!string.IsNullOrEmpty(fileLocation))
                {
                    RunLocalFile.Action(fileLocation);
                    // Must be set before Close, otherwise OnClosing cancels the close and the gate
                    // stays open but hidden.
                    _allowClose = true;
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Hard update download failed: " + ex.Message);
            }

            // Download failed or returned no file — put the gate back so the user can retry or quit.
            this.Show();
        }

        /// <summary>
        /// Quit Revit: shut the Revit process down. We forcibly close the gate so the
        /// process doesn't keep waiting for a modal dialog that's being killed.
        /// </summary>
        private void QuitRevit_Click(object sender, RoutedEventArgs e)
        {
            // Set first so OnClosing lets this Close through instead of cancelling it.
            _allowClose = true;
            // Close failures are swallowed so Environment.Exit always runs; Exit ends the process
            // whether or not the window closed.
            try { Close(); } catch { }
            Environment.Exit(0);
        }

        private void Version_Link(object sender, RoutedEventArgs e)
        {
            UrlHelper.OpenUrl(EffectiveReleaseNotesUrl());
        }

        private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        #endregion
    }
}
