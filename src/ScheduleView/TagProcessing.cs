/*
 * Produces the text shown in schedule table cells, either from data stored on a product or from
 * elements in the active Revit model. GetTagContentCustom finds the schedule column by name and
 * branches on its data source. For "Revit" it looks up the product's custom columns. For
 * "Daldavel" it picks one of the product's custom, special or daldavel column lists.
 * GetCustomElement then turns the found column into text and a link flag. GetRevitValue switches
 * on fixed column titles and calls helpers that read the model through the document returned by
 * Startup.RevitCollectorService, joining per-element values and falling back to "-" when nothing
 * is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObveRa.Common.Models;
using ObveRa.Common.Utils;
using Autodesk.Revit.DB;

namespace ObveRa.Common.ScheduleView
{
    /// <summary>
    /// Handling table tags.
    /// </summary>
    public static class TagProcessing
    {
        // Column titles are matched case-insensitively.
        private static readonly StringComparer TagComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Fixed column titles that GetRevitValue switches on; a C# string switch matches them
        /// exactly and case-sensitively, unlike FindByTitle, which uses TagComparer.
        /// </summary>
        public static class TagNames
        {
            public const string FamilyAndType = "Revit Family & Type";
            public const string Level = "Revit Level";
            public const string Count = "Revit Count";
            public const string Room = "Revit Room";
            public const string Tag = "Revit Tag";
            public const string Dimension = "Revit Dimension";
            public const string MaterialName = "Revit Material Name";
            public const string MaterialMark = "Revit Material Mark";
            public const string MaterialKeynote = "Revit Material Keynote";
            public const string Area = "Revit Area (SF)";
            public const string RevitKeynoteText = "Revit Keynote Text";
            public const string RevitKeynoteTag = "Revit Keynote Tag";
        }

        /// <summary>
        /// Resolves the content of a custom column. A Revit-sourced column reads
        /// Product.customColumns; an Daldavel-sourced column reads the custom,
        /// special or daldavel columns of the product. ("-", false) when nothing
        /// resolves.
        /// </summary>
        public static (string text, bool isLink) GetTagContentCustom(
            string tagName, List<RevitElement> revitElements,
            List<ScheduleCustomColumn> customProperties, Product product)
            => GetTagContentCore(tagName, revitElements, customProperties, product,
                () => GetCustomElement(FindByTitle(product?.customColumns, tagName)));

        /// <summary>
        /// Shared resolution path; onRevit is a deferred delegate, so its lookup runs only when the
        /// matched column's data source is "Revit". The schedule column is matched by Name with
        /// exact, case-sensitive equality, and if names repeat the first one wins.
        /// </summary>
        private static (string text, bool isLink) GetTagContentCore(
            string tagName, List<RevitElement> revitElements,
            List<ScheduleCustomColumn> customProperties, Product product,
            Func<(string text, bool isLink)> onRevit)
        {
            // A blank tag or a missing column list gives the placeholder before the product is
            // touched.
            if (string.IsNullOrWhiteSpace(tagName) || customProperties == null)
                return ("-", false);

            // A null entry in the list is skipped.
            var currentColumn = customProperties.FirstOrDefault(c => c?.Name == tagName);
            // No schedule column with this name, or one without a data source, also gives the
            // placeholder.
            if (currentColumn?.DataSource == null) return ("-", false);

            // Only exact, case-sensitive "Revit" and "Daldavel" are recognised; any other data
            // source gives ("-", false).
            if (currentColumn.DataSource == "Revit") return onRevit();

            if (currentColumn.DataSource == "Daldavel")
                return GetCustomElement(ResolveDaldavelColumn(product, currentColumn, tagName));

            return ("-", false);
        }

        /// <summary>
        /// Chooses which product list to search. IsCustomField is checked first, so it wins even
        /// when a feature column id is set. For example, IsCustomField false with fieldMetaData
        /// null searches specialColumns. A null product yields null, which GetCustomElement turns
        /// into ("-", false).
        /// </summary>
        private static ProductCustomColumn ResolveDaldavelColumn(
            Product product, ScheduleCustomColumn currentColumn, string tagName)
        {
            if (currentColumn.IsCustomField)
                return FindByTitle(product?.customColumns, tagName);
            // No feature column id: special column; otherwise a regular daldavel column.
            if (currentColumn.fieldMetaData?.daldavelFeatureColumnId == null)
                return FindByTitle(product?.specialColumns, tagName);
            return FindByTitle(product?.daldavelColumns, tagName);
        }

        // First column whose trimmed title matches the trimmed tag name.
        private static ProductCustomColumn FindByTitle(List<ProductCustomColumn> cols, string tagName)
        {
            // A null list or blank tag means no match rather than an exception.
            if (cols == null || string.IsNullOrWhiteSpace(tagName)) return null;
            var needle = tagName.Trim();
            // Both sides are trimmed and compared ignoring case, so a title " Width " matches the
            // tag "width". Null entries and null titles are skipped, and the first match in list
            // order is returned.
            return cols.Find(cc => cc?.Title != null && TagComparer.Equals(cc.Title.Trim(), needle));
        }

        // Categorize the name of the tag and determine the value accordingly.
        internal static string GetRevitValue(string tagName, List<RevitElement> revitElements, List<ScheduleCustomColumn> customProperties)
        {
            // Every case except Family & Type returns "_" for a null element list. The helpers
            // return "-" when they find nothing, and an unrecognised tag returns an empty string.
            switch (tagName)
            {
                case TagNames.FamilyAndType: // "Revit Family & Type"
                    // A null list joins to an empty string and so shows "-"; otherwise the element
                    // names are joined with ", " in list order.
                    return string.IsNullOrEmpty(string.Join(", ", revitElements?.Select(x => x.Name) ?? Enumerable.Empty<string>())) ? "-"
                            : string.Join(", ", revitElements.Select(x => x.Name));

                case TagNames.Level: // "Revit Level"
                    return revitElements != null ? GetRevitLevels(revitElements) : "_";

                case TagNames.Count: // "Revit Count"
                    return revitElements != null ? GetRevitCount(revitElements) : "_";

                case TagNames.Room: // "Revit Room"
                    return revitElements != null ? GetRevitRooms(revitElements) : "_";

                case TagNames.Tag: //Revit Tag
                    return revitElements != null ? GetElementTag(revitElements) : "_";

                case TagNames.Dimension: //Revit Dimension
                    return revitElements != null ? GetDimensions(revitElements) : "_";

                case TagNames.MaterialName: //Revit Material Name
                    return revitElements != null ? GetRevitMaterialName(revitElements) : "_";

                case TagNames.MaterialMark: //Revit Material Mark
                    // Mark and Keynote share one helper and differ only in the built-in parameter
                    // read from each material.
                    return revitElements != null ? GetMaterialParamValue(revitElements, BuiltInParameter.ALL_MODEL_MARK) : "_";

                case TagNames.MaterialKeynote: //Revit Material Keynote
                    return revitElements != null ? GetMaterialParamValue(revitElements, BuiltInParameter.KEYNOTE_PARAM) : "_";

                case TagNames.Area: //Revit Material Surface Area
                    return revitElements != null ? GetMaterialSurface(revitElements) : "_";

                case TagNames.RevitKeynoteTag: // "Revit Keynote Tag"
                    return revitElements != null ? GetRevitKeynoteTag(revitElements) : "_";

                case TagNames.RevitKeynoteText: // "Revit Keynote Text"
                    return revitElements != null ? GetRevitKeynoteText(revitElements) : "_";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps a product column to cell text by its TypeName. isLink is true only when a Metric or
        /// Bounded column holds more than one value. For example, Metric values 3 and 5 give ("3,
        /// 5", true), and a single 3 gives ("3", false). A null column, an empty list or an
        /// unrecognised TypeName gives ("-", false).
        /// </summary>
        internal static (string text, bool isLink) GetCustomElement(ProductCustomColumn customColumn)
        {
            if (customColumn != null)
            {
                switch (customColumn.Data.TypeName)
                {
                    case "Text":
                        // Blank or whitespace-only text is shown as "-".
                        return (!string.IsNullOrWhiteSpace(customColumn.Data.Value) ? customColumn.Data.Value : "-", false);
                    case "Metric":
                        if (customColumn.Data.MetricData.Count > 1)
                        {
                            return (string.Join(", ", customColumn.Data.MetricData.Select(i => i.Value.ToString())), true);
                        }
                        else if (customColumn.Data.MetricData.Count == 1)
                        {
                            return (customColumn.Data.MetricData[0].Value.ToString(), false);
                        }
                        else
                        {
                            return ("-", false);
                        }
                    case "Bounded":
                        if (customColumn.Data.BoundedData.Count > 1)
                        {
                            return (string.Join(", ", customColumn.Data.BoundedData.Select(i => i.Name)), true);
                        }
                        else if (customColumn.Data.BoundedData.Count == 1)
                        {
                            return (customColumn.Data.BoundedData[0].Name, false);
                        }
                        else
                        {
                            return ("-", false);
                        }
                }
            }
            return ("-", false);
        }

        // Tag of the Revit elements
        private static string GetElementTag(List<RevitElement> elements)
        {
            // Each element id is resolved in the document returned by
            // Startup.RevitCollectorService; ids not found there yield null and are skipped by the
            // null-conditional.
            Document doc = Startup.RevitCollectorService.GetDocument();
            List<string> tags = new List<string>();

            foreach (var e in elements)
            {
                // The "Tag" column shows the type name parameter, and only non-empty values are
                // kept.
                Parameter param = doc.GetElement(e.ElementId)?.
                    get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);

                if (param != null && param.HasValue)
                {
                    string tagValue = param.AsString();
                    if (!string.IsNullOrEmpty(tagValue)) tags.Add(tagValue);
                }
            }

            // Values here are joined with "," and no space, while the family, room and level
            // columns use ", ".
            return tags.Count > 0 ? string.Join(",", tags) : "-";
        }

        //revit material name
        private static string GetRevitMaterialName(List<RevitElement> elements)
        {
            if (elements == null || elements.Count == 0) return "-";

            var materialNames = new List<string>();
            foreach (var element in elements)
            {
                // Only entries that are RevitMaterial contribute, so a list without materials
                // shows "-".
                if (element is not RevitMaterial revitMaterial) continue;
                if (!string.IsNullOrEmpty(revitMaterial.Name)) materialNames.Add(revitMaterial.Name);
            }

            return materialNames.Count > 0 ? string.Join(",", materialNames) : "-";
        }

        // Get the string of all the dimension of a splitted row
        private static string GetDimensions(List<RevitElement> elements)
        {
            if (elements == null || elements.Count == 0) return "-";
            List<string> dimension = new List<string>();

            foreach (RevitElement i in elements)
            {
                // The element's category id is cast to BuiltInCategory; only windows and doors
                // contribute a dimension.
                BuiltInCategory category = (BuiltInCategory)i.CategoryId.IntegerValue;
                if (category.Equals(BuiltInCategory.OST_Windows)
                    || category.Equals(BuiltInCategory.OST_Doors))
                {
                    string dim = LinkedElements.GetDimensionString(i);
                    // A "-" returned by GetDimensionString counts as no dimension, so it is not
                    // repeated in the joined result.
                    if (!string.IsNullOrEmpty(dim) && dim != "-") dimension.Add(dim);
                }
            }
            return dimension.Count > 0 ? string.Join(",", dimension) : "-";
        }

        // Get the rooms of the splitted row
        private static string GetRevitRooms(List<RevitElement> linkedElements)
        {
            // Rooms come from the linked instances of the row's elements; with no instances the
            // cell is "-". Room names are not de-duplicated here, unlike level names.
            System.Collections.Generic.List<Element> linkedInstances = LinkedElements.GetLinkedInstances(linkedElements);
            if (linkedInstances.Count == 0) return "-";

            var roomNames = LinkedElements.GetRooms(linkedInstances).Select(x => x.Name).ToList();
            var result = string.Join(", ", roomNames);
            return string.IsNullOrEmpty(result) ? "-" : result;
        }

        // Number of instances of the linked elements
        private static string GetRevitCount(List<RevitElement> revitElements)
        {
            System.Collections.Generic.List<Element> linkedInstances = LinkedElements.GetLinkedInstances(revitElements);
            // With no linked instances the count is "0", not "-"; otherwise it is the number
            // returned by CountNonRoofFloorWallElements for those instances.
            if (linkedInstances.Count == 0) return "0";

            return LinkedElements.CountNonRoofFloorWallElements(linkedInstances).ToString();
        }

        // Levels of a splitted row
        private static string GetRevitLevels(List<RevitElement> revitElements)
        {
            if (revitElements == null || revitElements.Count == 0) return "-";

            // Level names are de-duplicated with the default case-sensitive comparer after empty
            // names are dropped. For example, instances on L1, L1 and L2 give "L1, L2".
            var levelNames = LinkedElements.GetLevels(LinkedElements.GetLinkedInstances(revitElements))
                .Select(lvl => lvl.Name)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .ToList();

            var result = string.Join(", ", levelNames);
            return !string.IsNullOrEmpty(result) ? result : "-";
        }
        // Surface Area of the materials
        private static string GetMaterialSurface(List<RevitElement> elements)
        {
            if (elements == null || elements.Count == 0) return "-";
            Document doc = Startup.RevitCollectorService.GetDocument();
            List<string> surfaces = new List<string>();
            // Linked instances are gathered once for the whole row and reused for every material.
            // Each material's surface is computed on its own, so the output lists one value per
            // material in input order.
            System.Collections.Generic.List<Element> linkedInstances = LinkedElements.GetLinkedInstances(elements);
            foreach (RevitElement i in elements)
            {
                if (i is not RevitMaterial revitMaterial) continue;
                // Materials that do not resolve to a Material in the document are skipped, so the
                // list can be shorter than the input.
                if (doc.GetElement(revitMaterial.ElementId) is not Material material) continue;
                double surface = LinkedElements.GetMaterialsSurface(new List<Material> { material }, linkedInstances);
                // Rounded to two decimals before formatting, so a surface of 12.3456 is shown as
                // "12.35".
                surfaces.Add(Math.Round(surface, 2).ToString());
            }
            return surfaces.Count > 0 ? string.Join(",", surfaces) : "-";
        }

        // Keynote values of the elements; "-" when nothing resolves.
        public static string GetRevitKeynoteTag(List<RevitElement> elements)
            => GetRevitKeynote(elements, TypeKeynoteUtils.GetKeynoteValue);

        /// <summary>
        /// Same path as GetRevitKeynoteTag; only the selector differs, reading the keynote text
        /// instead of the keynote value.
        /// </summary>
        public static string GetRevitKeynoteText(List<RevitElement> elements)
            => GetRevitKeynote(elements, TypeKeynoteUtils.GetKeynoteText);

        /// <summary>
        /// Calls the selector once per element id, keeps the results in element order, and drops
        /// blank ones. If every result is blank the cell is "-".
        /// </summary>
        private static string GetRevitKeynote(List<RevitElement> elements, Func<ElementId, string> selector)
        {
            if (elements == null || elements.Count == 0) return "-";
            var values = elements.Select(e => selector(e.ElementId)).Where(text => !string.IsNullOrWhiteSpace(text)).ToList();
            return values.Count > 0 ? string.Join(",", values) : "-";
        }

        /// <summary>
        /// Reads one built-in parameter from each element that is a RevitMaterial resolving to a
        /// Material. A missing parameter becomes null through the null-conditional and is skipped,
        /// like an empty string.
        /// </summary>
        private static string GetMaterialParamValue(List<RevitElement> elements, BuiltInParameter param)
        {
            if (elements == null || elements.Count == 0) return "-";

            Document doc = Startup.RevitCollectorService.GetDocument();
            List<string> paramValues = new List<string>();

            foreach (RevitElement i in elements)
            {
                if (i is not RevitMaterial revitMaterial) continue;
                if (doc.GetElement(revitMaterial.ElementId) is not Material material) continue;
                string value = material.get_Parameter(param)?.AsString();
                if (!string.IsNullOrEmpty(value)) paramValues.Add(value);
            }

            return paramValues.Count > 0 ? string.Join(",", paramValues) : "-";
        }
    }
}
