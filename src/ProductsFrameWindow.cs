using System.Windows.Controls;

namespace ObveRa.Common
{
    /// <summary>
    /// The Map Materials frame: the same frame window as the asset flow, opening on the
    /// project's schedule, from which ApplyMaterialsWindow pages are navigated.
    /// </summary>
    public class ProductsFrameWindow : ScheduleFrameWindow
    {
        protected override Page CreateFirstPage(string selectedProjectId)
        {
            return new ScheduleWindow(selectedProjectId, this);
        }
    }
}
