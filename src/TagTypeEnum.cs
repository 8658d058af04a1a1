/*
 * Six tag kinds; the default value is Project, not None.
 */
namespace ObveRa.Common
{
    public enum TagTypeEnum
    {
        Project,
        Company,
        SpecialCompany,
        Product,
        Revit,
        None
    }
}
