using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ObveRa.Common.Plugin
{
    /// <summary>
    /// Availability for ribbon items that should stay visible regardless of auth.
    /// </summary>
    public class AlwaysAvailableUnlessBlocked : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories)
        {
            // Only the mandatory-update flag decides availability here; sign-in and project
            // selection are not checked.
            return !Startup.IsHardUpdateRequired;
        }
    }
}
