namespace ObveRa.Common.Models
{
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
