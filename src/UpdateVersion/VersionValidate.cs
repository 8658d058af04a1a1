/*
 * Run captures the calling thread's dispatcher before awaiting the server call, then maps the
 * returned status to a window shown through that dispatcher. A hard_update status also sets
 * Startup.IsHardUpdateRequired. An exception, a null response, an empty status, "ok" or an unknown
 * status all end without a window.
 */
using ObveRa.Common.DTO;
using ObveRa.Common.Utils;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ObveRa.Common.UpdateVersion
{
    /// <summary>
    /// Checks the installed addin version against the version-check server
    /// and shows the matching update window when the server reports the
    /// version is outdated, deprecated or blocked.
    /// </summary>
    public static class VersionValidate
    {
        public static async Task Run()
        {
            // Captured before the await because the continuation may resume on another thread.
            // Windows therefore open on whichever thread called Run.
            var uiDispatcher = Dispatcher.CurrentDispatcher;

            VersionCheckResponseDTO response;
            try
            {
                response = await Startup.ApiService.CheckAddinVersionAsync(
                    ConfigurationManager.AddinVersion,
                    Startup.RevitVersion,
                    ConfigurationManager.AddinEnvironment);
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so no prompt appears when the server is
                // unreachable.
                AppLogger.Instance.AddEx(ex, "Addin version check threw: " + ex.Message);
                return;
            }

            if (response == null || string.IsNullOrEmpty(response.Status))
                return;

            // Matching is exact and case-sensitive; any other value, such as "Soft_Update", falls
            // through silently.
            switch (response.Status)
            {
                case "soft_update":
                    ShowVersionWindow(uiDispatcher, VersionUpdateMode.SoftUpdate, response);
                    break;
                case "deprecated":
                    ShowVersionWindow(uiDispatcher, VersionUpdateMode.Deprecated, response);
                    break;
                case "hard_update":
                    // The flag is set before the blocking window is shown.
                    Startup.IsHardUpdateRequired = true;
                    ShowBlockingWindow(uiDispatcher, response);
                    break;
                case "ok":
                    break;
            }
        }

        private static void ShowVersionWindow(
            Dispatcher dispatcher,
            VersionUpdateMode mode,
            VersionCheckResponseDTO response)
        {
            // Soft and deprecated prompts need a download URL. The blocking window below is shown
            // even without one.
            if (string.IsNullOrWhiteSpace(response.DownloadUrl))
            {
                AppLogger.Instance.AddInformation(
                    $"Version check returned status '{response.Status}' with no downloadUrl; skipping update prompt.");
                return;
            }

            // Invoke waits until the window is created and shown; Show is non-modal, so it returns
            // right away.
            dispatcher.Invoke(() =>
            {
                var win = new VersionWindow(mode, response.Message, response.DownloadUrl, response.ReleaseNotesUrl);
                win.Show();
            });
        }

        private static void ShowBlockingWindow(Dispatcher dispatcher, VersionCheckResponseDTO response)
        {
            dispatcher.Invoke(() =>
            {
                var win = new BlockingVersionWindow(response.Message, response.DownloadUrl, response.ReleaseNotesUrl);
                win.Show();
            });
        }
    }
}
