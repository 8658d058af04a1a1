/*
 * Decides whether an update exists by fetching the newest release for the current environment and
 * comparing its tag's version with the current tag. The release is returned only when it is
 * strictly newer.
 */
using ObveRa.Common.Models;

namespace ObveRa.Common.UpdateVersion
{
    public static class GithubReleaseService
    {
        private const string githubOwner = "RennevexDevelopment";
        private const string githubRepo = "ObveRa";

        /// <summary>
        /// Consulta la última release publicada en GitHub y retorna si hay una mejor versión junto con sus datos.
        /// </summary>
        public static async Task<(bool updateAvailable, GithubRelease? latestRelease)> CheckLatestVsAsync(
            string currentReleaseTag
        )
        {
            var latest = await LatestVersion.GetLatestProdReleaseAsync(githubOwner, githubRepo);
            if (latest is null || string.IsNullOrWhiteSpace(latest.TagName))
            {
                return (false, null);
            }

            var latestVersion = LatestVersion.ParseVersion(latest.TagName);
            var currentVersion = LatestVersion.ParseVersion(currentReleaseTag);

            // Equal versions count as no update. A tag without an x.y.z number parses to 0.0, so a
            // current "v1.2.3" against a latest "beta" gives false.
            if (latestVersion <= currentVersion)
            {
                return (false, null);
            }

            return (true, latest);
        }
    }
}
