/*
 * Defines the data shapes for schedule columns and rows, read from and written as JSON by
 * Newtonsoft.Json. When reading, it matches property names without regard to case, but it writes
 * them exactly as declared.
 */
using Newtonsoft.Json;

namespace ObveRa.Common.Models
{
    /// <summary>A column of the project's schedule (GET /projects/{id}/schedule/columns).</summary>
    public class ScheduleCustomColumn
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"Daldavel", "Company" or "Revit".</summary>
        public string DataSource { get; set; }
        public string FieldSource { get; set; }
        public string DataType { get; set; }
        /// <summary>
        /// Defaults to 0 when the JSON has no order.
        /// </summary>
        public int Order { get; set; }
        public bool IsCustomField { get; set; }
        public string companyLogoUrl { get; set; }
        public ScheduleFieldMetaData fieldMetaData { get; set; }
    }

    public class ScheduleFieldMetaData
    {
        public string columnType { get; set; }
        public string Type { get; set; }
        public string daldavelFeatureColumnId { get; set; }
    }

    /// <summary>One schedule row sent to PUT /projects/{id}/schedule-rows.</summary>
    public class ScheduleRow
    {
        /// <summary>
        /// These lowercase names are the ones written to the request body.
        /// </summary>
        public string scheduleRowId { get; set; }
        public List<ColumnData> columns { get; set; }
    }
}
