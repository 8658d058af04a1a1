/*
 * Reads UIControlledApplication by reflection, taking its first non-public instance field typed
 * UIApplication. It returns null when no such field exists or the field holds null.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;

namespace ObveRa.Common.Utils
{
    internal static class UIApplicationExtension
    {
        public static UIApplication GetUIApplication(this UIControlledApplication application)
        {
            return typeof(UIControlledApplication)
                .GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(e => e.FieldType == typeof(UIApplication))?
                .GetValue(application) as UIApplication;
        }
    }
}
