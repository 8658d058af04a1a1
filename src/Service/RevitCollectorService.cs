/*
 * Reads element instances, element types, categories, families and materials from the Revit
 * document open in the UI application given to the constructor, and sets the selection there.
 * Queries resolve ActiveUIDocument at the moment they run, so results follow whichever document is
 * active; the ElementType overload instead reads the type's own document. GetRevitElements is the
 * main pipeline: it filters element types by category, falling back to GetCategories, groups them
 * per family with GetGroupingKey, wraps each group as a RevitFamily of RevitType children and
 * appends every material as a RevitMaterial.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ObveRa.Common.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ObveRa.Common.Service
{
    public class RevitCollectorService
    {
        /// <summary>
        /// Kept instead of a Document so each call picks up the document active at that time.
        /// </summary>
        private UIApplication uiApplication;
        private ElementId DaldavelPropertyId { get; set; } = null;

        public RevitCollectorService(UIApplication uIApplication)
        {
            this.uiApplication = uIApplication;
        }

        // 이거 한개임.
        public Document GetDocument()
        {
            return uiApplication.ActiveUIDocument.Document;
        }

        // 도큐먼트 모든 인스턴스
        public List<Element> GetAllValidElements()
        {
            // Keeps only instances whose category is a model category; elements with no category
            // are dropped before CategoryType is read.
            return new FilteredElementCollector(uiApplication.ActiveUIDocument.Document)
                            .WhereElementIsNotElementType()
                            .Where(e=> e.Category != null && e.Category.CategoryType == CategoryType.Model)
                           .ToList();
        }
        public List<Element> GetInstances()
        {
            var document = uiApplication.ActiveUIDocument.Document;
            // Passing the active view id limits the collector to elements in that view; ToList
            // materialises the results before the using block disposes the collector.
            using (var collector = new FilteredElementCollector(document, document.ActiveView.Id))
            {
                return collector
                          .WhereElementIsNotElementType()
                         .ToList();
            }
        }

        public List<Element> GetInstancesOfElementType(ElementType elementType)
        {
            // When the type has a category, the collector is narrowed to it first, so fewer
            // elements reach the in-memory type id comparison; a type without a category falls
            // back to scanning every instance.
            if (elementType.Category != null)
            {
                return new FilteredElementCollector(elementType.Document)
                    .OfCategoryId(elementType.Category.Id)
                    .WhereElementIsNotElementType()
                    .Where(element => elementType.Id == element.GetTypeId())
                    .ToList();
            }

            return new FilteredElementCollector(elementType.Document)
                .WhereElementIsNotElementType()
                .Where(element => elementType.Id == element.GetTypeId())
                .ToList();
        }

        public List<Element> GetInstancesOfElementType(ElementId elementTypeId)
        {
            var document = uiApplication.ActiveUIDocument.Document;
            Element elementType = document.GetElement(elementTypeId);
            // Returns null rather than an empty list when the id matches nothing in the active
            // document, so callers must check for null.
            if (elementType == null)
            {
                return null;
            }

            if (elementType.Category != null)
            {
                return new FilteredElementCollector(elementType.Document)
                    .OfCategoryId(elementType.Category.Id)
                    .WhereElementIsNotElementType()
                    .Where(element => elementType.Id == element.GetTypeId())
                    .ToList();
            }

            return new FilteredElementCollector(elementType.Document)
                .WhereElementIsNotElementType()
                .Where(element => elementType.Id == element.GetTypeId())
                .ToList();
        }

        // 입력가능한 카테고리
        public List<Category> GetCategories()
        {
            var document = uiApplication.ActiveUIDocument.Document;
            // Keeps model categories that both report material quantities and accept bound
            // parameters.
            List<Category> cats = document.Settings.Categories.Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model 
                        && c.HasMaterialQuantities
                        && c.AllowsBoundParameters).ToList();

            // Stair railings are added explicitly because they may not pass the material-quantity
            // and bound-parameter checks above. The id check prevents a duplicate entry when they
            // do pass: the category fetched here is another object than the one in the list.
            Category category = Category.GetCategory(document, BuiltInCategory.OST_StairsRailing);

            if (category != null && !cats.Any(c => c.Id == category.Id))
            {
                cats.Add(category);
            }

            // Sorting happens after the railing category is added so it lands in name order with
            // the rest.
            cats = cats.OrderBy(c => c.Name).ToList();
            return cats;
        }

        // Extensible Storage를 활용해서 특정 value만 가진 Element를 가지고 옴.
        internal List<Element> GetTypesByProperty(string value)
        {
            // Delegates entirely to the extensible-storage helper on Startup, which matches
            // element types by the given value.
            return Startup.ElementExtensibleStorage.ValidateElementTypesWithSchemaByValue(value);
        }

        // TYPES
        // 도큐먼트의 내의 것
        internal List<Element> GetTypes(BuiltInCategory category)
        {
            // Compares the raw category id value with the enum cast to int, so only built-in
            // categories can match; results are ordered by type name.
            return new FilteredElementCollector(uiApplication.ActiveUIDocument.Document)
            .WhereElementIsElementType()
            .Where(e => e.Category != null && e.Category.Id.Value == (int)category)
            .OrderBy(e => e.Name)
            .ToList();
        }

        internal List<Element> GetTypes(Category category)
        {
            // Matches on Id values rather than on Category instances, and orders the types by
            // name.
            return new FilteredElementCollector(uiApplication.ActiveUIDocument.Document)
                .WhereElementIsElementType()
                .Where(e => e.Category != null && e.Category.Id.Value == category.Id.Value)
                .OrderBy(e=> e.Name)
                .ToList();
        }

        // 프로젝트 변경할 때 바인딩할 수 있도록.
        public List<Family> GetFamiliesByCategory(Category category)
        {
            // Several symbols share one family, and each hands back its own Family object, so
            // DistinctBy the family id keeps one entry per family.
            return new FilteredElementCollector(uiApplication.ActiveUIDocument.Document)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(fs => fs.Category != null && fs.Category.Id == category.Id)
                .Select(fs => fs.Family)
                .DistinctBy(f => f.Id)
                .ToList();
        }

        public List<RevitElement> GetRevitElements(List<Category> categories = null)
        {
            LogicalOrFilter logicalOrFilter = null;

            // Collects element types, not placed instances.
            FilteredElementCollector collector = new FilteredElementCollector(GetDocument())
                .WhereElementIsElementType();

            // A null or empty list, or any null entry in it, falls back to the default category
            // set, because a null category would throw when its BuiltInCategory is read in the
            // filter, and an empty list gives a filter with no members.
            if (categories == null || categories.Count == 0 || categories.Any(x => x == null))
            {
                logicalOrFilter = CategoryFilter(GetCategories());
            }
            else
            {
                logicalOrFilter = CategoryFilter(categories);
            }

            // Element types sharing a grouping key end up in one list, which becomes one
            // RevitFamily below.
            var groupedElements = collector.WherePasses(logicalOrFilter)
                .GroupBy(e => GetGroupingKey(e))
                .ToDictionary(g => g.Key, g => g.ToList());

            var finalElements = new List<RevitElement>();
            foreach (var group in groupedElements)
            {
                var firstElement = group.Value.First();
                ElementId famId = null;
                string famName = "";

                // A loadable family's id and name come from the Family itself; system types have
                // no Family, so the family name is read from the type's family-name parameter, or
                // "Unknown" when that parameter or its value is missing.
                if (firstElement is FamilySymbol symbol && symbol.Family != null)
                {
                    famId = symbol.Family.Id;
                    famName = symbol.Family.Name;
                }
                else
                {
                    famName = firstElement.get_Parameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME)?.AsString() ?? "Unknown";
                }

                var childTypes = group.Value
                    .OrderBy(e => e.Name)
                    .Select(t => new RevitType(t))
                    .ToList();


                // For loadable families the Family element represents the group; for system types
                // the first type does.
                Element representativeFamily = famId != null ? GetDocument().GetElement(famId) : firstElement;
                finalElements.Add(new RevitFamily(representativeFamily, childTypes) { Name = famName });
            }

            // Materials are added after the family groups and are not limited by the requested
            // categories.
            finalElements.AddRange(GetRevitMaterial());
            return finalElements;
        }

        // 그룹핑 키 생성 (에러 방지 및 컴포넌트/시스템 분리)
        private string GetGroupingKey(Element e)
        {
            // Loadable family types group by family id, so all symbols of one family share a key.
            // Other types group by type name plus category id: a type named T in category 5 gives
            // "SystemFamily_T_5", a missing name gives "SystemFamily__5" and a missing category
            // gives "SystemFamily_T_".
            if (e is FamilySymbol symbol && symbol.Family != null)
            {
                return $"ComponentFamily_{symbol.Family.Id.IntegerValue}";
            }
            else
            {
                // Safe retrieval of element type parameter to prevent Argument exceptions
                string typeName = e.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString();
                return $"SystemFamily_{typeName}_{e.Category?.Id.IntegerValue}";
            }
        }

        internal List<RevitElement> GetRevitMaterial()
        {
            List<RevitElement> elements = new List<RevitElement>();

            FilteredElementCollector matCollector = new FilteredElementCollector(GetDocument()).OfClass(typeof(Autodesk.Revit.DB.Material));
            foreach (Element materialElement in matCollector)
            {
                elements.Add(new RevitMaterial(materialElement));
            }
            return elements;
        }

        private LogicalOrFilter CategoryFilter(List<Autodesk.Revit.DB.Category> categories)
        {
            // Turns each category into an ElementCategoryFilter on its BuiltInCategory and ORs
            // them, so an element passes if it is in any listed category.
            return new LogicalOrFilter(categories.Select(x => x.BuiltInCategory).ToArray().Select(cat => new ElementCategoryFilter(cat)).Cast<ElementFilter>().ToList());
        }

        // 혹시 어떻게 해야될지 몰라 만든 함수
        internal Element GetElementById(ElementId elementId)
        {
            return uiApplication.ActiveUIDocument.Document.GetElement(elementId);
        }

        public void HighlightElementsInCurrentView(List<Element> elements)
        {
            List<ElementId> list = elements.Select(e => e.Id).ToList();
            // SetElementIds replaces the current selection with these ids rather than adding to
            // it; an empty list clears the selection.
            uiApplication.ActiveUIDocument.Selection.SetElementIds(list);
        }

        public void HighlightElementsInCurrentView(List<ElementId> elementsIds)
        {
            uiApplication.ActiveUIDocument.Selection.SetElementIds(elementsIds);
        }
    }
}
