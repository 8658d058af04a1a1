using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common.Service;

namespace ObveRa.Common.Plugin
{
    /// <summary>
    /// Controls availability of the map materials command.
    /// Available when a project is selected (has project id from selection).
    /// </summary>
    public class MapMaterialsAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories)
        {
            // Checked first so a pending mandatory update blocks the command even with a project
            // selected.
            if (Startup.IsHardUpdateRequired)
            {
                return false;
            }

            // Show map materials when a project is selected
            if (ConfigurationManager.SelectedProjectId != null)
            {
                return true;
            }
            return false;
        }
    }
}
