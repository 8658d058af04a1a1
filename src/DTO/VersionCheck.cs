/*
 * Carries the add-in version check: a request with the add-in version, Revit version and
 * environment, and a response with status, message, links and minimum supported version.
 */
using Newtonsoft.Json;

namespace ObveRa.Common.DTO;

/// <summary>
/// Statuses are plain strings rather than an enum, so any comparison must use these exact lowercase
/// values.
/// </summary>
public static class VersionCheckStatus
{
    public const string Ok          = "ok";
    public const string SoftUpdate  = "soft_update";
    public const string HardUpdate  = "hard_update";
    public const string Deprecated  = "deprecated";
}

public class VersionCheckRequestDTO
{
    [JsonProperty("version")]
    public string Version { get; set; }

    [JsonProperty("revitVersion")]
    public string RevitVersion { get; set; }

    [JsonProperty("environment")]
    public string Environment { get; set; }
}

public class VersionCheckResponseDTO
{
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("releaseNotesUrl")]
    public string ReleaseNotesUrl { get; set; }

    [JsonProperty("downloadUrl")]
    public string DownloadUrl { get; set; }

    [JsonProperty("minSupportedVersion")]
    public string MinSupportedVersion { get; set; }
}
