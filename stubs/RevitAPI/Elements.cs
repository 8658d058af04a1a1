// Stand-in for the Revit API (RevitAPI.dll): ElementId, Element and the element classes the add-in uses.
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>A class with value semantics: Equals/GetHashCode and null-safe ==/!= compare Value.</summary>
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
    }

    public class Element
    {
        private Category category;
        private readonly BuiltInCategory? categoryKey;
        internal readonly List<Parameter> Parameters = new List<Parameter>();
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        private readonly Dictionary<long, (double area, bool paint)> materialAreas = new Dictionary<long, (double, bool)>();

        /// <summary>Host helper: a plain model element (e.g. a wall or floor instance). The category is resolved when it is added to a document.</summary>
        public Element(string name, BuiltInCategory? category = null) { Name = name; categoryKey = category; }

        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public virtual string Name { get; set; }
        /// <summary>
        /// The setter is public here so a host can assign a category; Revit's Element.Category is
        /// read-only.
        /// </summary>
        public Category Category
        {
            get => category ?? (categoryKey.HasValue && Document != null ? (category = Document.ResolveCategory(categoryKey.Value)) : InheritedCategory);
            set => category = value;
        }
        internal virtual Category InheritedCategory => null;
        /// <summary>
        /// LevelId and Location are settable here; in Revit both are read-only properties of the
        /// element.
        /// </summary>
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }

        /// <summary>Host helper: the element's type (GetTypeId returns its id).</summary>
        public ElementType TypeElement { get; set; }
        public virtual ElementId GetTypeId() => TypeElement?.Id ?? ElementId.InvalidElementId;

        // ---- parameters ----
        public Parameter get_Parameter(BuiltInParameter parameterId)
            => Parameters.FirstOrDefault(p => p.BuiltIn == parameterId) ?? LazyParameter(parameterId);

        /// <summary>
        /// A shared parameter bound to the element's category (see BindingMap) is created on first access and kept;
        /// otherwise, on element types and materials, any Guid gives a writable text parameter, created on first access.
        /// </summary>
        public Parameter get_Parameter(Guid guid)
        {
            var p = Parameters.FirstOrDefault(x => x.GUID == guid) ?? BoundParameter(d => d.GUID == guid);
            // On types and materials an unknown Guid yields a new text parameter here, whereas
            // Revit returns null when the element has no parameter with that Guid.
            if (p == null && (this is ElementType || this is Material))
                p = AddParameter(new Parameter(guid.ToString(), StorageType.String) { GUID = guid });
            return p;
        }

        public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Name == name) ?? BoundParameter(d => d.Name == name);

        private Parameter BoundParameter(Func<ExternalDefinition, bool> match)
        {
            var definition = Document?.ParameterBindings.BoundTo(this, match);
            return definition == null ? null : AddParameter(new Parameter(definition.Name, definition.StorageType) { GUID = definition.GUID });
        }

        /// <summary>Host helper: attaches a parameter to this element and returns it.</summary>
        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            Parameters.RemoveAll(p => (parameter.BuiltIn.HasValue && p.BuiltIn == parameter.BuiltIn)
                                      || (parameter.GUID != Guid.Empty && p.GUID == parameter.GUID)
                                      || (!parameter.BuiltIn.HasValue && parameter.GUID == Guid.Empty && p.Name == parameter.Name));
            Parameters.Add(parameter);
            return parameter;
        }
        /// <summary>Host helpers: add a parameter by name, BuiltInParameter or Guid with an initial value (string, double, int or ElementId; null = no value).</summary>
        public Parameter AddParameter(string name, object value, StorageType storage = StorageType.None, bool readOnly = false)
            => AddParameter(Parameter.Create(name, value, storage, readOnly));
        public Parameter AddParameter(BuiltInParameter builtIn, object value, StorageType storage = StorageType.None, bool readOnly = false)
        {
            var p = Parameter.Create(builtIn.ToString(), value, storage, readOnly);
            p.BuiltIn = builtIn;
            return AddParameter(p);
        }
        public Parameter AddParameter(Guid guid, string name, object value, StorageType storage = StorageType.None, bool readOnly = false)
        {
            var p = Parameter.Create(name ?? guid.ToString(), value, storage, readOnly);
            p.GUID = guid;
            return AddParameter(p);
        }

        private Parameter LazyParameter(BuiltInParameter bip)
        {
            bool typeOrMaterial = this is ElementType || this is Material;
            switch (bip)
            {
                case BuiltInParameter.KEYNOTE_PARAM when typeOrMaterial:
                case BuiltInParameter.ALL_MODEL_MODEL when typeOrMaterial:
                case BuiltInParameter.ALL_MODEL_MANUFACTURER when typeOrMaterial:
                case BuiltInParameter.ALL_MODEL_URL when typeOrMaterial:
                case BuiltInParameter.ALL_MODEL_MARK when !(this is ElementType):
                    return AddParameter(bip, null, StorageType.String);
                case BuiltInParameter.ALL_MODEL_TYPE_NAME when this is ElementType || TypeElement != null:
                    return AddParameter(new Parameter(bip.ToString(), StorageType.String,
                        () => this is ElementType ? Name : TypeElement?.Name) { BuiltIn = bip, IsReadOnly = true });
                case BuiltInParameter.ALL_MODEL_FAMILY_NAME when this is ElementType || TypeElement != null:
                    return AddParameter(new Parameter(bip.ToString(), StorageType.String,
                        () => ((this as ElementType) ?? TypeElement)?.FamilyName) { BuiltIn = bip, IsReadOnly = true });
                default:
                    return null;
            }
        }

        // ---- extensible storage ----
        public Entity GetEntity(Schema schema)
            => schema != null && entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new ArgumentException("The entity is not valid.", nameof(entity));
            RequireTransaction();
            var guid = entity.Schema.GUID;
            entities.TryGetValue(guid, out var old);
            entities[guid] = entity.Copy();
            Document?.RecordUndo(() => { if (old == null) entities.Remove(guid); else entities[guid] = old; });
        }

        public bool DeleteEntity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException(nameof(schema));
            RequireTransaction();
            if (!entities.TryGetValue(schema.GUID, out var old)) return false;
            entities.Remove(schema.GUID);
            Document?.RecordUndo(() => entities[schema.GUID] = old);
            return true;
        }

        internal void RequireTransaction() { if (Document != null) Document.RequireModifiable(); }

        // ---- materials ----
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
            => materialAreas.Where(kv => kv.Value.paint == returnPaintMaterials).Select(kv => new ElementId(kv.Key)).ToList();
        /// <summary>
        /// Areas come only from SetMaterialArea; Revit computes them from the element's geometry.
        /// </summary>
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial)
            => materialId != null && materialAreas.TryGetValue(materialId.Value, out var v) && v.paint == usePaintMaterial ? v.area : 0;
        /// <summary>Host helper: this element uses a material over the given area (square feet).</summary>
        public void SetMaterialArea(ElementId materialId, double area, bool paint = false) => materialAreas[materialId.Value] = (area, paint);

        // ---- external file references ----
        public virtual bool IsExternalFileReference() => false;
        public virtual ExternalFileReference GetExternalFileReference() => null;

        internal virtual bool IsViewable => Category != null;

        public override string ToString() => $"{GetType().Name} {Id} '{Name}'";
    }

    public class ElementType : Element
    {
        private string familyName;
        public ElementType(string name, BuiltInCategory? category = null, string familyName = null) : base(name, category) { this.familyName = familyName; }
        public virtual string FamilyName { get => familyName; set => familyName = value; }
        /// <summary>No preview images here: always null (the caller's Bitmap local accepts the dynamic null).</summary>
        public dynamic GetPreviewImage(System.Drawing.Size size) => null;
    }

    public class Family : Element
    {
        private readonly BuiltInCategory? familyCategoryKey;
        private Category familyCategory;
        /// <summary>Like Revit, a Family has no Category of its own; FamilyCategory carries it.</summary>
        public Family(string name, BuiltInCategory? familyCategory = null) : base(name) { familyCategoryKey = familyCategory; }
        public Category FamilyCategory
        {
            get => familyCategory ?? (familyCategoryKey.HasValue && Document != null ? (familyCategory = Document.ResolveCategory(familyCategoryKey.Value)) : null);
            set => familyCategory = value;
        }
        public ISet<ElementId> GetFamilySymbolIds()
            => new HashSet<ElementId>(Document?.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id) ?? Enumerable.Empty<ElementId>());
        internal override bool IsViewable => false;
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(string name, Family family) : base(name) { Family = family; }
        public Family Family { get; set; }
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
        internal override Category InheritedCategory => Family?.FamilyCategory;
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(FamilySymbol symbol, Level level = null, XYZ point = null) : base(null)
        {
            Symbol = symbol; TypeElement = symbol;
            if (level != null) LevelId = level.Id ?? ElementId.InvalidElementId;
            if (point != null) Location = new LocationPoint(point);
        }
        public FamilySymbol Symbol { get; set; }
        public override string Name { get => base.Name ?? Symbol?.Name; set => base.Name = value; }
        internal override Category InheritedCategory => Symbol?.Category;
        /// <summary>
        /// Room, FromRoom and ToRoom are fixed values set by the host here; in Revit they are
        /// read-only and resolved from the instance's position and phase.
        /// </summary>
        public Room Room { get; set; }
        public Room FromRoom { get; set; }
        public Room ToRoom { get; set; }
    }

    public class Material : Element
    {
        public Material(string name, string materialClass = null) : base(name, BuiltInCategory.OST_Materials) { MaterialClass = materialClass; }
        public string MaterialClass { get; set; }
        internal override bool IsViewable => false;
    }

    public class Level : Element
    {
        public Level(string name) : base(name, BuiltInCategory.OST_Levels) { }
    }

    public class View : Element
    {
        public View(string name) : base(name, BuiltInCategory.OST_Views) { }
        /// <summary>Host helper: ids of elements this view does not show (view-scoped collectors skip them).</summary>
        public ISet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();
        internal override bool IsViewable => false;
    }

    public class ProjectInfo : Element
    {
        public ProjectInfo(string name) : base(name, BuiltInCategory.OST_ProjectInformation) { }
        internal override bool IsViewable => false;
    }

    public class SpatialElement : Element
    {
        public SpatialElement(string name, BuiltInCategory? category) : base(name, category) { }
    }

    public class ElementSet { }

    /// <summary>Categories without repeats (matched by id).</summary>
    public class CategorySet : System.Collections.IEnumerable
    {
        private readonly List<Category> items = new List<Category>();
        public bool IsEmpty => items.Count == 0;
        public bool Contains(Category item) => item != null && items.Any(c => c.Id == item.Id);
        /// <returns>False when the category was already in the set.</returns>
        public bool Insert(Category item)
        {
            if (item == null || Contains(item)) return false;
            items.Add(item);
            return true;
        }
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        /// <summary>Host helper: a room occupying the axis-aligned box min..max (inclusive).</summary>
        public Room(string name, XYZ min = null, XYZ max = null) : base(name, BuiltInCategory.OST_Rooms) { Min = min; Max = max; }
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        /// <summary>
        /// Tests only the axis-aligned box Min..Max, and a null point gives false; Revit tests
        /// against the room's actual volume and throws for a null point.
        /// </summary>
        public bool IsPointInRoom(XYZ point)
            => point != null && Min != null && Max != null
               && point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
    }
}
