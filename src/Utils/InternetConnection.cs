using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObveRa.Common.Utils
{
    /// <summary>
    /// Checks internet connectivity
    /// </summary>
    public static class InternetConnection
    {
        /// <summary>
        /// Checks internet connectivity using a HEAD request to the target server
        /// </summary>
        public static bool Connected()
        {
            try
            {
                // A new client is created per call with a 10-second timeout, and the calling
                // thread blocks for up to that long.
                using var httpClient = new HttpClient { Timeout = _timeout };
                var request = new HttpRequestMessage(HttpMethod.Head, _connectionCheckUrl);
                // Task.Run takes SendAsync off the caller's synchronization context, so blocking
                // on the result cannot deadlock a UI thread.
                var response = Task.Run(() => httpClient.SendAsync(request)).GetAwaiter().GetResult();
                // A non-success status returns false without a message. Only the caught exceptions
                // show one.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (
                ex is HttpRequestException ||
                ex is TaskCanceledException ||
                ex is OperationCanceledException)
            {
                MessageWindow.Show("Connection to Daldavel failed. Please check your internet connection. If the issue persists, contact support", false);
                return false;
            }
        }

        // Target server: the website of the environment in use
        private static string _connectionCheckUrl => ConfigurationManager.DaldavelWebsite + "/";
        private static readonly TimeSpan _timeout = System.TimeSpan.FromSeconds(10);
    }
}
