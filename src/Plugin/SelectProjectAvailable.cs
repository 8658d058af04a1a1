using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common.Service;

namespace ObveRa.Common.Plugin
{
    /// <summary>
    /// Controls availability of the project selection command.
    /// Available when user is signed in (active token).
    /// </summary>
    public class SelectProjectAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories)
        {
            // A pending mandatory update hides the command whatever the sign-in state.
            if (Startup.IsHardUpdateRequired)
            {
                return false;
            }

            // Show select project when user is signed in
            return RegistryService.IsTokenActive();
        }
    }
}
