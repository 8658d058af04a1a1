// Stand-in for the Revit API (RevitAPI.dll): Parameter, StorageType and BuiltInParameter.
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
}
