/*
 * Newtonsoft JSON shapes for a paged MasterFormat tree fetch. The request carries skip/take paging
 * and the schedule row ids to classify. The response returns a total count, a tree of nodes, a
 * flat item list and the row ids left unclassified. Every list starts empty rather than null when
 * an object is constructed.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace ObveRa.Common.DTO
{
	/// <summary>POST JSON shape for tree fetch (page params).</summary>
	public class MasterFormatTreeRequestDTO
	{
		[JsonProperty("skip")]
		public int Skip { get; set; }

		/// <summary>
		/// Take defaults to 100 and Skip to 0, so a request built without setting them asks for the
		/// first 100.
		/// </summary>
		[JsonProperty("take")]
		public int Take { get; set; } = 100;

		[JsonProperty("scheduleRowIds")]
		public List<string> ScheduleRowIds { get; set; } = new List<string>();
	}

	/// <summary>Tree fetch response (camelCase).</summary>
	public class MasterFormatTreeResponseDTO
	{
		[JsonProperty("totalCount")]
		public int TotalCount { get; set; }

		[JsonProperty("tree")]
		public List<MasterFormatNode> Tree { get; set; } = new List<MasterFormatNode>();

		[JsonProperty("items")]
		public List<MasterFormatItem> Items { get; set; } = new List<MasterFormatItem>();

		[JsonProperty("unclassifiedScheduleRowIds")]
		public List<string> UnclassifiedScheduleRowIds { get; set; } = new List<string>();
	}

	public class MasterFormatNode
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("masterFormatNumber")]
		public string MasterFormatNumber { get; set; }

		[JsonProperty("masterFormatName")]
		public string MasterFormatName { get; set; }

		[JsonProperty("scheduleRowIds")]
		public List<string> ScheduleRowIds { get; set; } = new List<string>();

		/// <summary>
		/// Nodes nest recursively through Children, and each node holds its own schedule row ids.
		/// </summary>
		[JsonProperty("children")]
		public List<MasterFormatNode> Children { get; set; } = new List<MasterFormatNode>();
	}
}
