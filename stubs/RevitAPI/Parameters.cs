// Stand-in for the Revit API (RevitAPI.dll): Parameter, StorageType, BuiltInParameter and parameter bindings.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_FAMILY_NAME,
        ALL_MODEL_TYPE_NAME,
        ALL_MODEL_MARK,
        ALL_MODEL_MODEL,
        ALL_MODEL_MANUFACTURER,
        ALL_MODEL_URL,
        KEYNOTE_PARAM,
        DOOR_WIDTH,
        DOOR_HEIGHT,
        WINDOW_WIDTH,
        WINDOW_HEIGHT,
        HOST_AREA_COMPUTED,
        SCHEDULE_LEVEL_PARAM,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    /// <summary>
    /// A value on an element. Writes need an open transaction when the element is in a document
    /// (InvalidOperationException otherwise, as Revit); read-only parameters throw; a value of the
    /// wrong storage type returns false. Writes are undone by a rolled-back transaction.
    /// </summary>
    public class Parameter
    {
        private object value;
        private readonly Func<object> computed;

        /// <summary>Host helper: a parameter with no value; <paramref name="computed"/> makes it a live read-only value.</summary>
        public Parameter(string name, StorageType storageType, Func<object> computed = null)
        {
            Name = name; StorageType = storageType; this.computed = computed;
            if (computed != null) IsReadOnly = true;
        }

        /// <summary>Host helper: storage is taken from the value when not given (string, double, int/bool, ElementId).</summary>
        public static Parameter Create(string name, object value, StorageType storage = StorageType.None, bool readOnly = false)
        {
            if (storage == StorageType.None)
                storage = value switch
                {
                    double or float => StorageType.Double,
                    int or long or bool => StorageType.Integer,
                    ElementId => StorageType.ElementId,
                    _ => StorageType.String,
                };
            var p = new Parameter(name, storage) { IsReadOnly = readOnly };
            p.value = Normalize(value, storage);
            return p;
        }

        /// <summary>Host helpers: the name, built-in id and shared-parameter Guid (Guid.Empty if none) it was created with, and its element.</summary>
        public string Name { get; set; }
        public BuiltInParameter? BuiltIn { get; set; }
        public Guid GUID { get; set; }
        public Element Element { get; internal set; }

        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => Current is string s ? s.Length > 0 : Current != null;
        private object Current => computed != null ? computed() : value;

        public string AsString() => StorageType == StorageType.String ? Current as string : null;
        public double AsDouble() => StorageType == StorageType.Double && Current is double d ? d : 0.0;
        public int AsInteger() => StorageType == StorageType.Integer && Current is int i ? i : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && Current is ElementId id ? id : ElementId.InvalidElementId;

        public bool Set(string value) => Write(StorageType.String, value);
        public bool Set(double value) => Write(StorageType.Double, value);
        public bool Set(int value) => Write(StorageType.Integer, value);
        public bool Set(ElementId value) => Write(StorageType.ElementId, value);

        private bool Write(StorageType kind, object newValue)
        {
            Element?.RequireTransaction();
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (kind != StorageType) return false;
            var old = value;
            value = Normalize(newValue, kind);
            Element?.Document?.RecordUndo(() => value = old);
            return true;
        }

        private static object Normalize(object v, StorageType storage) => v switch
        {
            null => null,
            float f => (double)f,
            bool b => b ? 1 : 0,
            long l when storage == StorageType.Integer => (int)l,
            int i when storage == StorageType.Double => (double)i,
            _ => v,
        };

        public override string ToString() => $"{Name}={Current}";
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    /// <summary>Gives the element types of the set's categories the parameter.</summary>
    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Gives the elements (not types) of the set's categories the parameter, e.g. materials.</summary>
    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>
    /// The document's parameter bindings, keyed by shared-parameter GUID. Insert (false when already bound)
    /// and ReInsert need an open transaction and are undone by a rollback; the map keeps a copy of the
    /// binding and get_Item returns a copy, so a changed category set counts only once re-inserted.
    /// </summary>
    public class BindingMap
    {
        private readonly Document document;
        private readonly Dictionary<Guid, (ExternalDefinition definition, ElementBinding binding)> map
            = new Dictionary<Guid, (ExternalDefinition, ElementBinding)>();
        internal BindingMap(Document document) { this.document = document; }

        public bool Contains(Definition key) => key is ExternalDefinition d && map.ContainsKey(d.GUID);
        public Binding get_Item(Definition key)
            => key is ExternalDefinition d && map.TryGetValue(d.GUID, out var v) ? Copy(v.binding) : null;
        public bool Insert(Definition key, Binding item) => !Contains(key) && ReInsert(key, item);

        public bool ReInsert(Definition key, Binding item)
        {
            if (!(key is ExternalDefinition definition) || !(item is ElementBinding binding))
                throw new ArgumentException("Only shared-parameter definitions with element bindings are supported.");
            document.RequireModifiable();
            bool had = map.TryGetValue(definition.GUID, out var old);
            map[definition.GUID] = (definition, Copy(binding));
            document.RecordUndo(() => { if (had) map[definition.GUID] = old; else map.Remove(definition.GUID); });
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(map.Values.Select(v => (Definition)v.definition).ToList());

        /// <summary>The first bound definition matching <paramref name="match"/> whose binding covers the element: a type binding for types, an instance binding otherwise.</summary>
        internal ExternalDefinition BoundTo(Element element, Func<ExternalDefinition, bool> match)
            => element.Category == null ? null : map.Values
                .Where(v => (v.binding is TypeBinding) == (element is ElementType) && v.binding.Categories.Contains(element.Category) && match(v.definition))
                .Select(v => v.definition).FirstOrDefault();

        private static ElementBinding Copy(ElementBinding binding)
        {
            var categories = new CategorySet();
            foreach (Category c in binding.Categories) categories.Insert(c);
            return binding is TypeBinding ? new TypeBinding(categories) : new InstanceBinding(categories);
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<Definition> keys;
        private int index = -1;
        internal DefinitionBindingMapIterator(List<Definition> keys) { this.keys = keys; }

        public Definition Key => index >= 0 && index < keys.Count ? keys[index] : null;
        public bool MoveNext() => ++index < keys.Count;
        public void Reset() => index = -1;
    }
}
