using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObveRa.Common.Forms;
using ObveRa.Common.Models;

namespace ObveRa.Common.Service
{
    public class ScheduleProductRefreshResult
    {
        public List<ScheduleCustomColumn> CustomColumns { get; set; } = new List<ScheduleCustomColumn>();
        /// <summary>Null when the products could not be fetched.</summary>
        public List<Product> Products { get; set; }
    }

    /// <summary>
    /// Fetches the project's schedule columns and products (with the columns' values) and links
    /// each product to the Revit types and materials that hold it in their element storage.
    /// </summary>
    public static class ScheduleProductRefreshService
    {
        /// <param name="revitElements">The elements already collected from the model (families are
        /// taken by their types); when null, the linked types and the materials are read from the model.</param>
        public static async Task<ScheduleProductRefreshResult> RefreshAsync(string projectId, List<RevitElement> revitElements = null)
        {
            var result = new ScheduleProductRefreshResult();
            result.CustomColumns = await Startup.ApiService.GetCustomScheduleColumnsAsync(projectId) ?? new List<ScheduleCustomColumn>();

            var (customFieldColumns, daldavelColumns, specialColumns) = CustomProperties.GetCustomDaldavelAndSpecialColumns(result.CustomColumns);
            result.Products = await Startup.ApiService.FetchProductsAsync(projectId, null, null, customFieldColumns, daldavelColumns, specialColumns);
            if (result.Products == null)
                return result;

            List<RevitElement> candidates = revitElements != null
                ? revitElements.SelectMany(e => e is RevitFamily family ? (family.RevitTypes ?? new List<RevitType>()).Cast<RevitElement>() : new[] { e }).ToList()
                : result.Products.Select(p => p.ProductId).Where(id => !string.IsNullOrEmpty(id)).Distinct()
                    .SelectMany(id => Startup.RevitCollectorService.GetTypesByProperty(id))
                    .Select(e => (RevitElement)new RevitType(e))
                    .Concat(Startup.RevitCollectorService.GetRevitMaterial())
                    .ToList();

            foreach (Product product in result.Products)
            {
                product.RevitElements = candidates
                    .Where(e => e.DaldavelProductId != null && e.DaldavelProductId == product.ProductId
                        && (e.DaldavelScheduleRowId == null || e.DaldavelScheduleRowId == product.scheduleRowId))
                    .ToList();
            }
            return result;
        }
    }
}
