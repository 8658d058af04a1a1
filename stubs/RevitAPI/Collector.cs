// Stand-in for the Revit API (RevitAPI.dll): FilteredElementCollector and the element filters the add-in uses.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly long categoryId;
        public ElementCategoryFilter(BuiltInCategory category) { categoryId = (long)category; }
        internal override bool Passes(Element e) => e.Category != null && e.Category.Id.Value == categoryId;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;
        public LogicalOrFilter(IList<ElementFilter> filters)
        {
            if (filters == null || filters.Count == 0) throw new ArgumentException("The filter list must not be empty.", nameof(filters));
            this.filters = filters.ToList();
        }
        internal override bool Passes(Element e) => filters.Any(f => f.Passes(e));
    }

    /// <summary>
    /// Chained filters over the document's elements (ordered by id). A view-scoped collector holds
    /// the non-type model elements with a category that the view does not hide (View.HiddenElementIds).
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            if (!(document.GetElement(viewId) is View view)) throw new ArgumentException("viewId is not a view in this document.", nameof(viewId));
            filters.Add(e => !(e is ElementType) && e.IsViewable && !view.HiddenElementIds.Contains(e.Id));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            // Like Revit, Room (a non-native subclass) cannot be used here: use SpatialElement and cast.
            if (type == typeof(Architecture.Room)) throw new ArgumentException("Input type (Room) is not a recognized Revit API type for OfClass.", nameof(type));
            filters.Add(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategoryId(ElementId categoryId)
        {
            filters.Add(e => e.Category != null && e.Category.Id == categoryId);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            filters.Add(filter.Passes);
            return this;
        }

        public FilteredElementCollector WhereElementIsElementType() { filters.Add(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { filters.Add(e => !(e is ElementType)); return this; }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element FirstElement() => this.FirstOrDefault();

        /// <summary>
        /// Iterates even when no filter was added, giving every element of the document; Revit
        /// refuses to iterate or extract from a collector with no filter applied and throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
            => document.Elements.Where(e => filters.All(f => f(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Does nothing here; Revit's Dispose releases the collector's native object.
        /// </summary>
        public void Dispose() { }
    }
}
