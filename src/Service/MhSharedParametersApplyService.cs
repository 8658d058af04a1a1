using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;

namespace ObveRa.Common.Service
{
    /// <summary>
    /// Writes each product's schedule values into the enabled MH shared parameters of the types
    /// (MH_&lt;name&gt;) and materials (MH_M_&lt;name&gt;) linked to it, first binding those parameters
    /// from the shared-parameter file to the linked elements' categories.
    /// </summary>
    public static class MhSharedParametersApplyService
    {
        private const string DaldavelGroupName = "Daldavel Parameters";

        /// <returns>The number of parameter values set.</returns>
        public static int ApplyToLinkedTypes(Document doc, List<MhSharedParameterDefinition> definitions, List<Product> products)
        {
            if (doc == null || definitions == null || products == null)
                return 0;

            var enabledIds = SharedParametersSyncService.ReadProjectState().EnabledParameterIds;
            var enabled = definitions.Where(d => d != null && enabledIds.Contains(d.Id)).ToList();
            if (enabled.Count == 0)
                return 0;

            int count = 0;
            using (var tx = new Transaction(doc, "Apply MH Parameters"))
            {
                tx.Start();
                BindParameters(doc, enabled, products);
                foreach (var product in products)
                {
                    foreach (var linked in product.RevitElements)
                    {
                        bool isMaterial = linked.ElementType == RevitElementType.Material;
                        if (!isMaterial && linked.ElementType != RevitElementType.Type)
                            continue;

                        Element element = doc.GetElement(linked.ElementId);
                        if (element == null)
                            continue;

                        foreach (var definition in enabled)
                        {
                            string paramName = isMaterial
                                ? SharedParametersSyncService.ToMaterialRevitParamName(definition.RevitParamName)
                                : definition.RevitParamName;
                            // A parameter that is not bound to the element's category is absent and skipped.
                            Parameter param = element.LookupParameter(paramName);
                            var column = FindColumn(product, definition.Id);
                            if (param == null || param.IsReadOnly || column == null)
                                continue;

                            string text = TagProcessing.GetCustomElement(column).text;
                            if (SetValue(param, text == "-" ? string.Empty : text))
                                count++;
                        }
                    }
                }
                tx.Commit();
            }

            return count;
        }

        /// <summary>
        /// Binds MH_&lt;name&gt; as a type parameter to the linked types' categories and MH_M_&lt;name&gt;
        /// as an instance parameter to the Materials category (materials have no types). A definition
        /// missing from the shared-parameter file (not loaded via Config Sync) is skipped.
        /// </summary>
        private static void BindParameters(Document doc, List<MhSharedParameterDefinition> enabled, List<Product> products)
        {
            DefinitionGroup group = doc.Application.OpenSharedParameterFile()?.Groups.get_Item(DaldavelGroupName);
            if (group == null)
                return;

            var typeCategories = new CategorySet();
            var materialCategories = new CategorySet();
            foreach (var linked in products.SelectMany(p => p.RevitElements))
            {
                Category category = doc.GetElement(linked.ElementId)?.Category;
                if (category == null)
                    continue;
                if (linked.ElementType == RevitElementType.Type)
                    typeCategories.Insert(category);
                else if (linked.ElementType == RevitElementType.Material)
                    materialCategories.Insert(category);
            }

            foreach (var definition in enabled)
            {
                Bind(doc, group, definition.RevitParamName, typeCategories, false);
                Bind(doc, group, SharedParametersSyncService.ToMaterialRevitParamName(definition.RevitParamName), materialCategories, true);
            }
        }

        /// <summary>Inserts a new binding, or re-inserts an existing one whose category set gained a category.</summary>
        private static void Bind(Document doc, DefinitionGroup group, string paramName, CategorySet categories, bool instance)
        {
            if (categories.IsEmpty || !(group.Definitions.get_Item(paramName) is ExternalDefinition definition))
                return;

            BindingMap bindings = doc.ParameterBindings;
            if (bindings.Contains(definition) && bindings.get_Item(definition) is ElementBinding existing)
            {
                bool extended = false;
                foreach (Category category in categories)
                    extended |= existing.Categories.Insert(category);
                if (extended)
                    bindings.ReInsert(definition, existing);
                return;
            }

            bindings.Insert(definition, instance ? (Binding)new InstanceBinding(categories) : new TypeBinding(categories));
        }

        private static ProductCustomColumn FindColumn(Product product, string scheduleColumnId)
        {
            if (!Guid.TryParse(scheduleColumnId, out Guid columnId))
                return null;

            return new[] { product.customColumns, product.daldavelColumns, product.specialColumns }
                .Where(list => list != null)
                .SelectMany(list => list)
                .FirstOrDefault(c => c?.Data?.ScheduleCustomColumnId == columnId);
        }

        private static bool SetValue(Parameter param, string text)
        {
            switch (param.StorageType)
            {
                case StorageType.String:
                    return param.Set(text);
                case StorageType.Double:
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && param.Set(number);
                case StorageType.Integer:
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer) && param.Set(integer);
                default:
                    return false;
            }
        }
    }
}
