/*
 * Finds the newest release for the add-in's environment. All releases are fetched and filtered by
 * tag prefix: "dev" for development, "stg" for staging, and neither prefix otherwise. They are
 * then ranked by publish time, with version as the tie-break. ParseVersion turns tags into
 * comparable versions, both for this ranking and for update checks.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ObveRa.Common.Models;

namespace ObveRa.Common.UpdateVersion
{
    public static class LatestVersion
    {
        public static async Task<GithubRelease?> GetLatestProdReleaseAsync(
            string owner,
            string repo
        )
        {
            // A null API result is treated as an empty list, so both lead to null.
            var releases =
                await Startup.ApiService.GetAllGithubReleases(owner, repo)
                ?? new List<GithubRelease>();
            if (releases.Count == 0)
                return null;

            IEnumerable<GithubRelease> filteredReleases;

            if (ConfigurationManager.AddinEnvironment == "development")
            {
                filteredReleases = releases.Where(r =>
                    !string.IsNullOrEmpty(r.TagName)
                    && r.TagName.StartsWith("dev", StringComparison.OrdinalIgnoreCase)
                );
            }
            else if (ConfigurationManager.AddinEnvironment == "staging")
            {
                filteredReleases = releases.Where(r =>
                    !string.IsNullOrEmpty(r.TagName)
                    && r.TagName.StartsWith("stg", StringComparison.OrdinalIgnoreCase)
                );
            }
            else
            {
                // Any other environment, including an unset one, gets tags with neither prefix.
                // Prefix checks ignore case.
                filteredReleases = releases.Where(r =>
                    !string.IsNullOrEmpty(r.TagName)
                    && !r.TagName.StartsWith("dev", StringComparison.OrdinalIgnoreCase)
                    && !r.TagName.StartsWith("stg", StringComparison.OrdinalIgnoreCase)
                );
            }

            var latest = PickLatestRelease(filteredReleases);

            return latest;
        }

        /// <summary>
        /// Publish time decides first, so a later-published lower version beats an earlier higher
        /// one. The version only breaks ties in time.
        /// </summary>
        private static GithubRelease? PickLatestRelease(IEnumerable<GithubRelease> releases) =>
            releases
                .OrderByDescending(r => r.PublishedAt ?? DateTimeOffset.MinValue)
                .ThenByDescending(r => ParseVersion(r.TagName))
                .FirstOrDefault();

        /// <summary>
        /// Converts a release tag into a comparable version.
        /// </summary>
        public static Version ParseVersion(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                return new Version(0, 0);
            }

            var normalized = tag.Trim();

            // The leading "v" must go because no word boundary separates "v" from "1", so "v1.2.3"
            // would not match.
            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[1..];
            }

            // Takes the first dotted three-number group, so "1.4.0-beta" gives 1.4.0 and
            // "dev-2.1.5" gives 2.1.5. A tag like "1.4" yields 0.0.
            var match = Regex.Match(normalized, @"\b\d+\.\d+\.\d+\b");

            return match.Success && Version.TryParse(match.Value, out var ver) ? ver : new Version(0, 0);
        }
    }
}
