/*
 * Maps the GitHub release JSON onto a release's tag, publish time and downloadable assets, using
 * JsonProperty to bind the API's snake_case names.
 */
using Newtonsoft.Json;

namespace ObveRa.Common.Models
{
    public class GithubRelease
    {
        [JsonProperty("tag_name")]
        public string TagName { get; set; }

        /// <summary>
        /// Nullable, so a release without a publish time ranks last when releases are sorted.
        /// </summary>
        [JsonProperty("published_at")]
        public DateTimeOffset? PublishedAt { get; set; }

        [JsonProperty("assets")]
        public List<GithubAsset> Assets { get; set; }
    }

    public class GithubAsset
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("browser_download_url")]
        public string BrowserDownloadUrl { get; set; }
    }
}
