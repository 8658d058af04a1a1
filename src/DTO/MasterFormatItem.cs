/*
 * Maps the JSON for one schedule row to five MasterFormatEntry levels, each with an id, number and
 * name. The JsonProperty attributes fix the camelCase wire keys, so renaming a C# property does
 * not change the JSON.
 */
using ObveRa.Common.Models;
using Newtonsoft.Json;

namespace ObveRa.Common.DTO
{
    public class MasterFormatItem
    {
        [JsonProperty("scheduleRowId")]
        public string ScheduleRowId { get; set; }
        [JsonProperty("division")]
        public MasterFormatEntry Division { get; set; }
        [JsonProperty("subdivision")]
        public MasterFormatEntry Subdivision { get; set; }
        [JsonProperty("group")]
        public MasterFormatEntry Group { get; set; }
        [JsonProperty("subgroup")]
        public MasterFormatEntry Subgroup { get; set; }
        [JsonProperty("leaf")]
        public MasterFormatEntry Leaf { get; set; }
    }

    /// <summary>
    /// All five levels of MasterFormatItem share this type, so a field added here appears at every
    /// level.
    /// </summary>
    public class MasterFormatEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("masterFormatNumber")]
        public string MasterFormatNumber { get; set; }
        [JsonProperty("masterFormatName")]
        public string MasterFormatName { get; set; }
    }
}
