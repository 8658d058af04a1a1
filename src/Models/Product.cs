/*
 * Carries one product as read from the platform's JSON, together with its column data, and ties it
 * to Revit element types. CollectProductRevitTypes has to run first: it fills RevitElements with
 * one RevitType for each type the collector service finds by ProductId. HighlightAllInstances and
 * ApplyProductToElement then walk that list; without the first call the list stays empty and both
 * do nothing. HighlightAllInstances gathers every instance and highlights them in the current
 * view, while ApplyProductToElement pushes the product onto each element through the platform
 * service. ProductCustomColumn, ColumnData, BoundedDataItem and MetricDatum mirror the nested JSON
 * of one column entry.
 */
using ObveRa.Common.Utils;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace ObveRa.Common.Models
{
    /// <summary>
    /// Product DTO for the Daldavel platform.
    /// </summary>
    public class Product
    {
        /// <summary>
        /// Binds the JSON key productName to Name; the other properties rely on Json.NET's default
        /// matching of key to property name.
        /// </summary>
        [JsonProperty("productName")]
        public string? Name { get; set; }
        public string?  ProductId { get; set; }
        public string? CategoryName { get; set; }
        public string? CompanyId { get; set; }
        public string? companyName { get; set; }
        public ImageSource? ProductImageUrl { get; set; }

        public List<DaldavelCategory>? Categories { get; set; }

        /// <summary>
        /// Three separate lists of the same column shape, each entry a title plus its ColumnData.
        /// </summary>
        public List<ProductCustomColumn>? customColumns { get; set; }
        public List<ProductCustomColumn>? daldavelColumns { get; set; }
        public List<ProductCustomColumn>? specialColumns { get; set; }

        /// <summary>
        /// Starts empty and is filled only by CollectProductRevitTypes.
        /// </summary>
        public List<RevitElement> RevitElements = new List<RevitElement>();

        public bool  isPlacerHolderProduct { get; set; }

        /// <summary>
        /// Schedule ID from the project-specific product API.
        /// </summary>
        public string? scheduleId { get; set; }

        /// <summary>
        /// Schedule row ID from the project-specific product API.
        /// </summary>
        public string? scheduleRowId { get; set; }

        public void CollectProductRevitTypes()
        {
            // Passing this product into each RevitType makes the new type take this product's ids,
            // categories and schedule row id in place of what the element's storage holds.
            var elements = Startup.RevitCollectorService.GetTypesByProperty(ProductId);
            foreach (var item in elements)
            {
                RevitElements.Add(new RevitType(item, null, this));
            }
        }

        public void HighlightAllInstances()
        {
            var elementIdsToHighLight = new List<Element>();
            foreach (RevitElement item in RevitElements)
            {
                // A type that no longer resolves adds nothing.
                elementIdsToHighLight.AddRange(Startup.RevitCollectorService.GetInstancesOfElementType(item.ElementId) ?? new List<Element>());
            }

            // One call covers the instances of every collected type; it is still made when the
            // list is empty.
            Startup.RevitCollectorService.HighlightElementsInCurrentView(elementIdsToHighLight);
        }

        /// <summary>
        /// A failing element is logged and skipped, so the others still get the product data.
        /// </summary>
        public void ApplyProductToElement()
        {
            foreach (RevitElement item in RevitElements)
            {
                try
                {
                    // Passes true here; RevitElement.ClearProductData makes the same service call
                    // with false after clearing its ids.
                    Startup.DaldavelService.ApplyProduct(this, item, true);
                }
                catch (Exception exception)
                {
                    AppLogger.Instance.AddEx(exception, "Error applying product to element");
                }
            }
        }
    }

    /// <summary>
    /// One column entry. Title defaults to an empty string, and Data starts as a new ColumnData, so
    /// it is not null when the JSON leaves the key out.
    /// </summary>
    public class ProductCustomColumn
    {
        [JsonProperty("title")]
        public string Title { get; set; } = "";

        [JsonProperty("data")]
        public ColumnData Data { get; set; } = new ColumnData();
    }

    /// <summary>
    /// Value of one column for one schedule row. ApiRepository reads product JSON with
    /// TypeNameHandling None and MetadataPropertyHandling Ignore, so the $type key is treated as
    /// ordinary data and lands in TypeName.
    /// </summary>
    public class ColumnData
    {
        [JsonProperty("$type")]
        public string? TypeName { get; set; }
        [JsonProperty("value")]
        public string? Value { get; set; }
        [JsonProperty("allowMultipleValues")]
        public bool AllowMultipleValues { get; set; }
        [JsonProperty("scheduleCustomColumnId")]
        public Guid? ScheduleCustomColumnId { get; set; }
        [JsonProperty("scheduleRowId")]
        public Guid? ScheduleRowId { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers need no null check when the key is absent.
        /// </summary>
        [JsonProperty("boundedData")]
        public List<BoundedDataItem> BoundedData { get; set; } = new List<BoundedDataItem>();

        /// <summary>
        /// Left out of serialized output when null, and stays null on reading when the key is
        /// missing.
        /// </summary>
        [JsonProperty("metricData", NullValueHandling = NullValueHandling.Ignore)]
        public List<MetricDatum>? MetricData { get; set; }

    }

    /// <summary>
    /// One chosen option of a column: its option id, plus name and color strings that both default
    /// to empty.
    /// </summary>
    public class BoundedDataItem
    {
        [JsonProperty("boundedDataOptionId")]
        public Guid? BoundedDataOptionId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("color")]
        public string Color { get; set; } = "";

    }

    /// <summary>
    /// One entry of ColumnData.MetricData, holding a single double.
    /// </summary>
    public class MetricDatum
    {
        [JsonProperty("value")]
        public double Value { get; set; }
    }
}
