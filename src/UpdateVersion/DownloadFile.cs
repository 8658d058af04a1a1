/*
 * Streams an installer from a URL to disk and returns the saved path, or null after showing a
 * message on any failure. GitHub release-asset API URLs get bearer-token and binary Accept
 * headers. When the destination is a directory, the file name comes from Content-Disposition,
 * falling back to ConfigurationManager.InstallerName. During the copy, a timer polls the growing
 * file's size to drive a progress window, and the finally block stops the timer and closes the
 * window on every path.
 */
using ObveRa.Common.Utils;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ObveRa.Common.UpdateVersion
{
    public static class DownloadFile
    {
        /// <summary>
        /// Sent as the X-GitHub-Api-Version header, only on GitHub asset downloads.
        /// </summary>
        private const string API_VERSION = "2022-11-28";
        private const string USER_AGENT = "ObveRa";

        /// <summary>
        /// Downloads the update installer by URL.
        /// If destinationPath is a directory, uses filename from Content-Disposition when available.
        /// </summary>
        public static async Task<string> DownloadFromUrlWithProgressAsync(
            string downloadUrl,
            string destinationPath,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                MessageWindow.Show("No installer download URL was provided.", false);
                return null;
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, downloadUrl);

            // Only GitHub API url + Authorization header
            bool isGitHubApiDownload =
                downloadUrl.StartsWith("https://api.github.com/", StringComparison.OrdinalIgnoreCase) &&
                downloadUrl.IndexOf("/releases/assets/", StringComparison.OrdinalIgnoreCase) >= 0;

            if (isGitHubApiDownload)
            {
                var token = (ConfigurationManager.access_token_github ?? string.Empty).Trim();

                // allow both: "Bearer xxx" or raw "xxx"
                if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    token = token.Substring("Bearer ".Length).Trim();

                // After trimming and prefix stripping, "Bearer abc " becomes "abc"; a null or
                // blank setting stops here.
                if (string.IsNullOrWhiteSpace(token))
                {
                    MessageWindow.Show("GitHub token is missing. Please configure access_token_github.", false);
                    return null;
                }

                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.Accept.Clear();
                // With the octet-stream Accept header, the GitHub asset endpoint returns the
                // binary file instead of JSON metadata.
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
                req.Headers.Add("X-GitHub-Api-Version", API_VERSION);
            }

            // Added to every request; the GitHub API rejects calls that lack a User-Agent.
            req.Headers.Add("User-Agent", USER_AGENT);

            HttpResponseMessage resp = null;
            System.Timers.Timer timer = null;
            object progress = null;

            try
            {
                // ResponseHeadersRead returns once headers arrive, so Content-Length and
                // Content-Disposition can be used before the body is streamed.
                resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

                if (!resp.IsSuccessStatusCode)
                {
                    // The server's error body is appended to the message to show why the request
                    // failed.
                    var body = await SafeReadStringAsync(resp.Content);
                    MessageWindow.Show(
                        $"Failed to download installer.\n" +
                        $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}\n\n{body}",
                        false);
                    return null;
                }

                string finalPath = ResolveDestinationPath(resp, destinationPath);
                // Creates any missing parent folders of the resolved path; existing folders are
                // left as they are.
                Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

                // expected size
                double expectedMB = 0;
                // Sizes are in megabytes, for example 52428800 bytes give 50. A missing or zero
                // length falls back to 5.
                if (resp.Content.Headers.ContentLength is long len && len > 0)
                    expectedMB = len / 1024.0 / 1024.0;

                if (expectedMB <= 0) expectedMB = 5; // fallback

                progress = ProgressBarWindow.Create(expectedMB, 0, "Downloading Installer");

                // Every 500 ms on a thread-pool thread, the current file length sets the bar
                // value. Errors are swallowed so one failed poll does not stop later ones.
                timer = new System.Timers.Timer(500);
                timer.Elapsed += (s, e) =>
                {
                    try
                    {
                        if (!File.Exists(finalPath)) return;
                        var fi = new FileInfo(finalPath);
                        double currentMB = fi.Length / 1024.0 / 1024.0;
                        ProgressBarWindow.ViewModel.ProgressBarValue = currentMB;
                    }
                    catch { }
                };
                timer.AutoReset = true;
                timer.Enabled = true;

                using (var stream = await resp.Content.ReadAsStreamAsync())
                using (var fs = new FileStream(finalPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Copies in 81920-byte chunks and observes the cancellation token; cancelling
                    // raises OperationCanceledException.
                    await stream.CopyToAsync(fs, 81920, ct);
                }

                // Forces the bar to its full value and 100 percent, whatever the last poll read.
                ProgressBarWindow.ViewModel.ProgressBarValue = expectedMB;
                ProgressBarWindow.ViewModel.ProgressBarPercentage = 100;
                ProgressBarWindow.ViewModel.Message = "Download Complete!";

                return finalPath;
            }
            catch (OperationCanceledException)
            {
                // HttpClient timeouts throw TaskCanceledException, which derives from
                // OperationCanceledException, so they also land here and show "Download canceled."
                MessageWindow.Show("Download canceled.", false);
                return null;
            }
            catch (Exception ex)
            {
                // Tries to add the response body as context; SafeReadStringAsync returns "" if it
                // cannot be read.
                string serverSaid = "";
                if (resp != null)
                    serverSaid = await SafeReadStringAsync(resp.Content);

                MessageWindow.Show(
                    "An unexpected error occurred while downloading the installer.\n\n" +
                    ex.Message +
                    (string.IsNullOrWhiteSpace(serverSaid) ? "" : "\n\nServer said:\n" + serverSaid),
                    false);

                return null;
            }
            finally
            {
                try
                {
                    if (timer != null)
                    {
                        // Disabled before disposal so no further Elapsed polls start. The progress
                        // object is closed only if it is a Window.
                        timer.Enabled = false;
                        timer.Dispose();
                    }
                    if (progress != null) (progress as System.Windows.Window)?.Close();
                }
                catch { }

                resp?.Dispose();
            }
        }

        private static string ResolveDestinationPath(HttpResponseMessage resp, string destinationPath)
        {
            // A path counts as a directory if it exists or ends with a separator. For example,
            // "C:\Temp\" is treated as a folder even if it does not exist yet, while
            // "C:\Temp\setup.exe" is used as given.
            bool destinationIsDirectory =
                Directory.Exists(destinationPath) ||
                destinationPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
                destinationPath.EndsWith(Path.AltDirectorySeparatorChar.ToString());

            if (!destinationIsDirectory)
                return destinationPath;

            // The extended FileNameStar is preferred over the plain FileName.
            string filename =
                resp.Content.Headers?.ContentDisposition?.FileNameStar ??
                resp.Content.Headers?.ContentDisposition?.FileName;

            if (!string.IsNullOrWhiteSpace(filename))
                filename = Path.GetFileName(filename.Trim('"').Replace('/', '\\'));

            // "." or "..", or a name with invalid characters, is discarded in favor of the
            // configured installer name.
            if (filename == "." || filename == ".." ||
                (!string.IsNullOrEmpty(filename) && filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                filename = null;

            if (string.IsNullOrWhiteSpace(filename))
                filename = ConfigurationManager.InstallerName;

            return Path.Combine(destinationPath, filename);
        }

        private static async Task<string> SafeReadStringAsync(HttpContent content)
        {
            try
            {
                // Never throws: null content or a read failure gives "".
                return content == null ? "" : await content.ReadAsStringAsync();
            }
            catch { return ""; }
        }

        /// <summary>
        /// One static client serves every download. It follows redirects and decompresses gzip and
        /// deflate bodies.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        });
    }
}
