// Stand-in for the Revit API (RevitAPI.dll): extensible storage (schemas registered per session, entities stored on elements).
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class FieldBuilder
    {
        internal FieldBuilder(string name, Type valueType) { Name = name; ValueType = valueType; }
        internal string Name { get; }
        internal Type ValueType { get; }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<FieldBuilder> fields = new List<FieldBuilder>();
        private string name;

        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (string.IsNullOrEmpty(fieldName) || fields.Any(f => f.Name == fieldName))
                throw new ArgumentException("The field name is empty or already used.", nameof(fieldName));
            // Any non-null type is accepted here; Revit allows only a fixed set of field value
            // types and throws for others.
            var f = new FieldBuilder(fieldName, fieldType ?? throw new ArgumentNullException(nameof(fieldType)));
            fields.Add(f);
            return f;
        }

        /// <summary>Registers the schema for the session; like Revit, a second schema with the same Guid throws.</summary>
        public Schema Finish()
        {
            if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("The schema has no name.");
            lock (Schema.Registry)
            {
                if (Schema.Registry.ContainsKey(guid)) throw new InvalidOperationException("A schema with this Guid already exists.");
                var schema = new Schema(guid, name);
                foreach (var f in fields) schema.Fields.Add(new Field(schema, f.Name, f.ValueType));
                Schema.Registry[guid] = schema;
                return schema;
            }
        }
    }

    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();

        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null;
        }
        public Field GetField(string fieldName) => Fields.FirstOrDefault(f => f.FieldName == fieldName);
    }

    public class Field
    {
        internal Field(Schema schema, string name, Type valueType) { Schema = schema; FieldName = name; ValueType = valueType; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    /// <summary>Values of one schema's fields. Element.GetEntity hands out copies; SetEntity stores a copy.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public T Get<T>(Field field) => Get<T>(Check(field)?.FieldName);
        public T Get<T>(string fieldName)
        {
            // No unit argument is taken here; in Revit, reading or writing a double field needs an
            // overload that names the unit.
            var f = Check(Schema?.GetField(fieldName));
            if (typeof(T) != f.ValueType)
                throw new InvalidOperationException($"Field '{f.FieldName}' holds {f.ValueType.Name}, not {typeof(T).Name}.");
            if (values.TryGetValue(f.FieldName, out var v)) return (T)v;
            return typeof(T) == typeof(string) ? (T)(object)string.Empty : default;
        }

        public void Set<T>(Field field, T value) => Set(Check(field)?.FieldName, value);
        public void Set<T>(string fieldName, T value)
        {
            var f = Check(Schema?.GetField(fieldName));
            if (typeof(T) != f.ValueType) throw new InvalidOperationException($"Field '{f.FieldName}' holds {f.ValueType.Name}, not {typeof(T).Name}.");
            values[f.FieldName] = value;
        }

        private Field Check(Field field)
        {
            if (!IsValid()) throw new InvalidOperationException("The entity is not valid.");
            if (field == null || field.Schema != Schema) throw new ArgumentException("The field does not belong to this entity's schema.");
            return field;
        }

        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var kv in values) e.values[kv.Key] = kv.Value;
            return e;
        }
    }
}
