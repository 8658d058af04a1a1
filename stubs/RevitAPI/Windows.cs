// Stand-in for AdWindows.dll (Autodesk.Windows): only the main-window handle the add-in's dialogs use as owner.
namespace Autodesk.Windows
{
    public class ComponentManager
    {
        /// <summary>The Revit main window handle; IntPtr.Zero here unless a host sets it.</summary>
        public static IntPtr ApplicationWindow { get; set; } = IntPtr.Zero;
    }
}
