using System;
using System.Windows;
using ObveRa.Common.UpdateVersion;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    public partial class VersionWindow : Window
    {
        #region FIELDS
        private readonly string _downloadUrl;
        private readonly string _releaseNotesUrl;
        #endregion

        #region CONSTRUCTOR
        public VersionWindow(VersionUpdateMode mode, string message, string downloadUrl, string releaseNotesUrl)
        {
            // Fields are set before ApplyMode because the Release Notes visibility check reads
            // _releaseNotesUrl.
            _downloadUrl = downloadUrl;
            _releaseNotesUrl = releaseNotesUrl;

            InitializeComponent();

            // Requires at least one merged dictionary in the XAML, loaded by InitializeComponent
            // above.
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);

            ApplyMode(mode, message);

            // Anchor the dialog to Revit and center over its main window — see RevitWindowHelper.
            RevitWindowHelper.AttachOwnerToRevit(this);
            Loaded += (_, __) => RevitWindowHelper.CenterOverRevit(this);
        }

        private void ApplyMode(VersionUpdateMode mode, string message)
        {
            switch (mode)
            {
                case VersionUpdateMode.Deprecated:
                    mainTitle.Text = "Version Deprecated";
                    mainTitle.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 181, 76));
                    labelMessage.Text = string.IsNullOrWhiteSpace(message)
                        ? "Your version of the Daldavel addin has been deprecated and will stop working soon."
                        : message;
                    secondaryMessage.Text = "Please update at your earliest convenience.";
                    break;
                // Every mode other than Deprecated gets the Update Available text.
                default:
                    mainTitle.Text = "Update Available";
                    labelMessage.Text = string.IsNullOrWhiteSpace(message)
                        ? "A new version of the Daldavel addin is available."
                        : message;
                    secondaryMessage.Text = "Update now or continue with your current version.";
                    break;
            }

            // Only show the Release Notes link if we actually have a URL to point it at.
            ReleaseNotesButton.Visibility = string.IsNullOrWhiteSpace(EffectiveReleaseNotesUrl()) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Prefer the release-notes URL passed in from the update policy; fall back to the
        /// configured release-notes URL from ConfigurationManager so direct callers keep working.
        /// </summary>
        private string EffectiveReleaseNotesUrl()
        {
            if (!string.IsNullOrWhiteSpace(_releaseNotesUrl)) return _releaseNotesUrl;
            // May also be blank, which collapses the Release Notes button.
            return ConfigurationManager.ReleaseNotion;
        }
        #endregion

        #region DOWNLOAD FLOW
        /// <summary>
        /// Prepares a clean local installer directory, then downloads the MSI from the configured URL.
        /// </summary>
        private async System.Threading.Tasks.Task<string> PrepareAndDownloadAsync()
        {
            string downloadDirectoryPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DaldavelInstaller");
            DirectoryUtils.CreateDirectoryIfNotExists(downloadDirectoryPath);
            // Created before it is emptied, so each download starts in a folder without files from
            // earlier runs; the blocking window uses the same folder.
            DirectoryUtils.DeleteFilesInDirectoyy(downloadDirectoryPath);

            return await DownloadFile.DownloadFromUrlWithProgressAsync(_downloadUrl, downloadDirectoryPath);
        }

        /// <summary>
        /// Hides the dialog while the MSI downloads, applies the provided finalizer, then tears
        /// the dialog down. Both event handlers share this flow — only the installer route
        /// (run now vs. store for next Revit session) differs.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadFlowAsync(Action<string> finalAction)
        {
            try
            {
                this.Hide();
                string fileLocation = await PrepareAndDownloadAsync();
                // A null or empty path skips the finalizer; the window is still hidden, so finally
                // closes it.
                if (!string.IsNullOrEmpty(fileLocation))
                {
                    // A null finalAction downloads the file and closes the window without using
                    // it.
                    finalAction?.Invoke(fileLocation);
                }
            }
            catch (Exception ex)
            {
                // Show runs before finally, so the IsVisible check there keeps the dialog open
                // after a failure.
                AppLogger.Instance.AddEx(ex, "Update download failed: " + ex.Message);
                // Bring the dialog back if the download crashed so the user can retry or close it.
                this.Show();
            }
            finally
            {
                // Closes after success or an empty result; after an exception the window was shown
                // again and stays open.
                if (!this.IsVisible) this.Close();
            }
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// Immediate install path (Daldavel Install button): hide, wait for MSI, then launch the
        /// installer right now.
        /// </summary>
        private async void Button_ClickAsync(object sender, RoutedEventArgs e)
        {
            await DownloadFlowAsync(fileLocation => RunLocalFile.Action(fileLocation));
        }

        /// <summary>
        /// Deferred install path (Update on Exit button): hide, wait for MSI, then stash the
        /// installer path in <see cref="Startup.InstallerRoute"/> for the next Revit close cycle.
        /// </summary>
        private async void UpdateOnClose_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is run here; the window closes and the path is only kept in
            // Startup.InstallerRoute.
            await DownloadFlowAsync(fileLocation => Startup.InstallerRoute = fileLocation);
        }

        /// <summary>
        /// Dismissed-for-now button: the user is staying on the current addin, so the dialog just closes.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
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
