/*
 * Links Product records to Revit elements. ApplyProduct saves the product id and schedule row id
 * in the element's extensible storage and fills three configured parameters, or clears all of them
 * when setValues is false. ReadProduct and ReadRowId read those stored ids back. The Open methods
 * build addresses under ConfigurationManager.DaldavelWebsite and pass them to UrlHelper.OpenUrl.
 * Element lookup and storage go through the services held on Startup.
 */
using ObveRa.Common.Models;
using ObveRa.Common.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;

namespace ObveRa.Common.Service
{
    public class DaldavelService
    {
        public void OpenScheduleOnline(string projectId, string scheduleId)
        {
            // Builds the schedule page address, for example project "p1" and schedule "s9" give
            // {site}/project/p1/project-schedule?schlid=s9.
            var scheduleUrl = $"{ConfigurationManager.DaldavelWebsite}/project/{projectId}/project-schedule?schlid={scheduleId}";
            UrlHelper.OpenUrl(scheduleUrl);
        }

        public void OpenProjectOnline(string projectId)
        {
            var scheduleUrl = $"{ConfigurationManager.DaldavelWebsite}/project/{projectId}";
            UrlHelper.OpenUrl(scheduleUrl);
        }

        public List<RevitElement> GetTypesByProduct(Product product)
        {
            var revitElements = new List<RevitElement>();
            // The collector is queried with the product id. Each match is wrapped with a null
            // second argument and the same product, so an empty match gives an empty list.
            var revitTypes = Startup.RevitCollectorService.GetTypesByProperty(product.ProductId);
            foreach (var revitElement in revitTypes)
            {
                revitElements.Add(new RevitType(revitElement, null, product));
            }
            return revitElements;
        }

        public bool ApplyProduct(Product product, RevitElement revitElement, bool setValues = true)
        {
            // Missing inputs, an unknown element id, or any absent target parameter all return
            // false before storage or parameters are touched.
            if (product == null || revitElement == null)
                return false;

            var element = Startup.RevitCollectorService.GetElementById(revitElement.ElementId);
            if (element is null) return false;

            // Busca os parâmetros pelo nome
            Parameter productNameParam = element.get_Parameter(ConfigurationManager.ProductName);
            Parameter manufacturerParam = element.get_Parameter(ConfigurationManager.Manufacturer);
            Parameter productLinkParam = element.get_Parameter(ConfigurationManager.Url);

            if (productNameParam == null || manufacturerParam == null || productLinkParam == null)
                return false;

            try
            {
                if (setValues)
                {
                    // Parameter.Set and storage writes change the Revit document, which needs an
                    // open transaction; none is started here.
                    Startup.ElementExtensibleStorage.SaveProductIdToElement(revitElement.ElementId, product.ProductId);
                    Startup.ElementExtensibleStorage.SaveRowIdToElement(revitElement.ElementId, product.scheduleRowId);

                    productNameParam.Set(product.Name);
                    manufacturerParam.Set(product.companyName);
                    // Only the first category's URL is used. No categories, a null URL or an empty
                    // URL all write an empty string.
                    var url = product.Categories?.FirstOrDefault()?.categoryProductUrl;
                    productLinkParam.Set(!string.IsNullOrEmpty(url) ? url : string.Empty);
                    
                }
                else
                {
                    // Clearing mirrors the set branch: both stored ids are removed and all three
                    // parameters are blanked.
                    Startup.ElementExtensibleStorage.RemoveProductIdFromElement(revitElement.ElementId);
                    Startup.ElementExtensibleStorage.RemoveRowIdFromElement(revitElement.ElementId);
                    productNameParam.Set(string.Empty);
                    manufacturerParam.Set(string.Empty);
                    productLinkParam.Set(string.Empty);
                }

                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception from storage or Set is logged and reported as false rather than
                // rethrown.
                AppLogger.Instance.AddEx(ex, "Error applying product to element");
                return false;
            }
        }

        public string ReadProduct(RevitElement revitElement)
        {
            // Returns whatever ApplyProduct last saved for this element id.
            return Startup.ElementExtensibleStorage.RetrieveProductIdFromElement(revitElement.ElementId);
        }

        public string ReadRowId(RevitElement revitElement)
        {
            return Startup.ElementExtensibleStorage.RetrieveRowIdFromElement(revitElement.ElementId);
        }

    }
}
