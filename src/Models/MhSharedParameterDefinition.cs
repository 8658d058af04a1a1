namespace ObveRa.Common.Models
{
    /// <summary>
    /// A schedule column offered as an MH shared parameter (MH_ / MH_M_ names in Revit).
    /// </summary>
    public class MhSharedParameterDefinition
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string RevitParamName { get; set; }
        public MhParameterCategory Category { get; set; }
        public string FieldSource { get; set; }
        public string CategoryIcon { get; set; }
        public string CompanyLogoUrl { get; set; }
        public string SettingTypeIcon { get; set; }
        public string RevitDataType { get; set; }
        public int Order { get; set; }
    }

    /// <summary>The project's MH parameter choices, stored as JSON in the "MhSharedParams.State" setting.</summary>
    public class MhSharedParamsProjectState
    {
        public HashSet<string> EnabledParameterIds { get; set; } = new HashSet<string>();
    }

    /// <summary>The enabled parameters split into those the shared-parameter file lacks and those it has.</summary>
    public class MhPendingParamsChange
    {
        public List<string> NewFields { get; set; } = new List<string>();
        public List<string> ExistingFields { get; set; } = new List<string>();
    }

    /// <summary>
    /// Status of a shared parameter definition relative to the open Revit file.
    /// </summary>
    public enum MhParameterStatus
    {
        // Definition is not enabled.
        NotEnabled,
        // Definition enabled and is not in Revit file.
        New,
        // Definition enabled and already in Revit file.
        ExistingInFile,
        // Needed for bind
        Active,
        // No status to show.
        None,
    }

    /// <summary>
    /// Mirrors the TagTypeEnum data sources except Revit and None.
    /// </summary>
    public enum MhParameterCategory
    {
        ProjectData,
        CompanyData,
        SpecialCompanyData,
        ProductData,
    }
}
