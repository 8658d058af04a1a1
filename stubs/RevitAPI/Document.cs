// Stand-in for the Revit API (RevitAPI.dll): Document, Settings and categories, kept as a real in-memory model.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Defines only the categories listed here, while Revit's enum has many more members.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Furniture = -2000080,
        OST_StairsRailing = -2000126,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_ProjectInformation = -2003101,
        OST_Materials = -2000700,
    }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 5 }

    /// <summary>One instance per category per document, so reference equality dedupes (List.Contains, Distinct).</summary>
    public class Category
    {
        public Category(BuiltInCategory builtInCategory, string name, CategoryType type = CategoryType.Model,
            bool hasMaterialQuantities = true, bool allowsBoundParameters = true)
        {
            BuiltInCategory = builtInCategory; Name = name; CategoryType = type;
            HasMaterialQuantities = hasMaterialQuantities; AllowsBoundParameters = allowsBoundParameters;
            Id = new ElementId((long)builtInCategory);
        }
        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; set; }
        public bool HasMaterialQuantities { get; set; }
        public bool AllowsBoundParameters { get; set; }
        /// <summary>
        /// A null document gives null here, unlike Revit, which throws ArgumentNullException for
        /// it.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId)
            => document?.Settings.Categories.Find(categoryId);
        public override string ToString() => Name;
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly List<Category> list = new List<Category>();
        internal Category Find(BuiltInCategory bic) => list.FirstOrDefault(c => c.BuiltInCategory == bic);
        /// <summary>Host helper: adds (or returns the existing) category.</summary>
        public Category Add(Category category)
        {
            var existing = Find(category.BuiltInCategory);
            if (existing != null) return existing;
            list.Add(category);
            return category;
        }
        public IEnumerator<Category> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class TransactWithCentralOptions { }

    public class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything)
        {
            StandardWorksets = ViewWorksets = FamilyWorksets = UserWorksets = CheckedOutElements = relinquishEverything;
        }
        public bool StandardWorksets { get; set; }
        public bool ViewWorksets { get; set; }
        public bool FamilyWorksets { get; set; }
        public bool UserWorksets { get; set; }
        public bool CheckedOutElements { get; set; }
    }

    public class SynchronizeWithCentralOptions
    {
        public bool Compact { get; set; }
        public string Comment { get; set; } = "";
        public RelinquishOptions RelinquishOptions { get; private set; }
        public void SetRelinquishOptions(RelinquishOptions options) => RelinquishOptions = options;
    }

    public class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private long nextId = 1;
        internal Transaction OpenTransaction;
        internal SubTransaction OpenSubTransaction;
        internal readonly List<Action> UndoLog = new List<Action>();

        /// <summary>Host helper: a project document with the default categories, a ProjectInfo, a view and a keynote table.</summary>
        public Document(string title = "Project1", string pathName = "", Autodesk.Revit.ApplicationServices.Application application = null)
        {
            Title = title; PathName = pathName ?? "";
            Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
            ParameterBindings = new BindingMap(this);
            var c = Settings.Categories;
            c.Add(new Category(BuiltInCategory.OST_Walls, "Walls"));
            c.Add(new Category(BuiltInCategory.OST_Doors, "Doors"));
            c.Add(new Category(BuiltInCategory.OST_Windows, "Windows"));
            c.Add(new Category(BuiltInCategory.OST_Floors, "Floors"));
            c.Add(new Category(BuiltInCategory.OST_Roofs, "Roofs"));
            c.Add(new Category(BuiltInCategory.OST_Furniture, "Furniture"));
            c.Add(new Category(BuiltInCategory.OST_GenericModel, "Generic Models"));
            c.Add(new Category(BuiltInCategory.OST_StairsRailing, "Railings", CategoryType.Model, false, true));
            c.Add(new Category(BuiltInCategory.OST_Rooms, "Rooms", CategoryType.Model, false, true));
            c.Add(new Category(BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation, false, false));
            c.Add(new Category(BuiltInCategory.OST_Views, "Views", CategoryType.Internal, false, false));
            c.Add(new Category(BuiltInCategory.OST_Materials, "Materials", CategoryType.Internal, false, false));
            c.Add(new Category(BuiltInCategory.OST_ProjectInformation, "Project Information", CategoryType.Internal, false, true));
            ProjectInformation = AddElement(new ProjectInfo(title));
            ActiveView = AddElement(new View("{3D}"));
            AddElement(new KeynoteTable());
        }

        /// <summary>
        /// Title, PathName, IsFamilyDocument, IsWorkshared and IsReadOnly are settable here so a
        /// host can shape the document; in Revit they are read-only and reflect the opened file.
        /// </summary>
        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModifiable => OpenTransaction != null;
        public ProjectInfo ProjectInformation { get; }
        public Settings Settings { get; } = new Settings();
        /// <summary>
        /// Settable here; Revit's Document.ActiveView is read-only and the active view is changed
        /// through UIDocument.
        /// </summary>
        public View ActiveView { get; set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; }
        public BindingMap ParameterBindings { get; }

        /// <summary>Host helpers: number of Save / SynchronizeWithCentral calls, last sync options, and the transaction log ("Start:name", "Commit:name", "RollBack:name").</summary>
        public int SaveCount { get; private set; }
        public int SyncCount { get; private set; }
        public SynchronizeWithCentralOptions LastSyncOptions { get; private set; }
        public List<string> TransactionLog { get; } = new List<string>();

        /// <summary>
        /// A null id gives null here, unlike Revit, which throws ArgumentNullException.
        /// </summary>
        public Element GetElement(ElementId id)
            => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;

        /// <summary>Host helper: adds an element, giving it a new id and this document. Undone by a rolled-back transaction.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (element.Document != null) throw new InvalidOperationException("Element already belongs to a document.");
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements[element.Id.Value] = element;
            RecordUndo(() => { elements.Remove(element.Id.Value); element.Document = null; });
            return element;
        }

        /// <summary>Host helper: removes an element (GetElement then returns null).</summary>
        public bool RemoveElement(ElementId id)
        {
            var e = GetElement(id);
            if (e == null) return false;
            elements.Remove(id.Value);
            RecordUndo(() => elements[id.Value] = e);
            return true;
        }

        /// <summary>Host helper: every element, ordered by id.</summary>
        public IEnumerable<Element> Elements => elements.Values;

        internal Category ResolveCategory(BuiltInCategory bic)
            => Settings.Categories.Find(bic) ?? Settings.Categories.Add(new Category(bic, bic.ToString().Replace("OST_", "")));

        internal void RecordUndo(Action undo)
        {
            if (OpenTransaction != null) UndoLog.Add(undo);
        }

        internal void RequireModifiable()
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }

        /// <summary>
        /// Only checks state and raises SaveCount; nothing is written to disk, whereas Revit saves
        /// the file.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new InvalidOperationException("The document has never been saved and has no path.");
            if (IsReadOnly) throw new InvalidOperationException("The document is read-only.");
            if (IsModifiable) throw new InvalidOperationException("The document has an open transaction.");
            SaveCount++;
        }

        /// <summary>
        /// Only checks state, raises SyncCount and keeps the options; no central model is involved
        /// and nothing is relinquished or reloaded, unlike Revit.
        /// </summary>
        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions)
        {
            if (!IsWorkshared) throw new InvalidOperationException("The document is not workshared.");
            if (IsModifiable) throw new InvalidOperationException("The document has an open transaction.");
            SyncCount++;
            LastSyncOptions = syncOptions;
        }

        public override string ToString() => Title;
    }
}
