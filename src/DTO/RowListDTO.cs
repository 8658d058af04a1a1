/*
 * JSON wrapper for a "rows" array of ScheduleRow objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ObveRa.Common.Models;
namespace ObveRa.Common.DTO
{
	public class RowListDTO
	{
		[JsonProperty("rows")]
		public List<ScheduleRow> Rows { get; set; }
	}
}
