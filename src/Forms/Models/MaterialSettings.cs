/*
 * Keeps one selected category id in static state shared process-wide.
 */
namespace ObveRa.Common.Forms.Models
{
    public  static class MaterialSettings
    {
        public static string SelectedCategoryId { get; set; }

    }
}
