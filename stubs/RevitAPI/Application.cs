// Stand-in for the Revit API (RevitAPI.dll): the application services, shared-parameter file and document events.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    /// <summary>An opened shared-parameter file: its GROUP lines and the PARAM lines under them, read when opened.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string filename)
        {
            Filename = filename;
            var rows = System.IO.File.ReadLines(filename).Select(l => l.Split('\t')).ToList();
            foreach (var r in rows.Where(r => r[0] == "GROUP" && r.Length >= 3))
                Groups.Items.Add(new DefinitionGroup(r[1], r[2]));
            foreach (var r in rows.Where(r => r[0] == "PARAM" && r.Length >= 6 && Guid.TryParse(r[1], out _)))
                Groups.Items.FirstOrDefault(g => g.Id == r[5])?.Definitions.Items.Add(new ExternalDefinition(r[2], Guid.Parse(r[1]), r[3]));
        }
        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups
    {
        internal readonly List<DefinitionGroup> Items = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) => Items.FirstOrDefault(g => g.Name == name);
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string id, string name) { Id = id; Name = name; }
        internal string Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions
    {
        internal readonly List<Definition> Items = new List<Definition>();
        public Definition get_Item(string name) => Items.FirstOrDefault(d => d.Name == name);
    }

    public abstract class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; }
        /// <summary>How values of the file's DATATYPE are stored: TEXT as text, INTEGER/YESNO as integers, the rest (NUMBER, LENGTH, ...) as doubles.</summary>
        internal abstract StorageType StorageType { get; }
    }

    public class ExternalDefinition : Definition
    {
        private readonly string dataType;
        internal ExternalDefinition(string name, Guid guid, string dataType) : base(name) { GUID = guid; this.dataType = dataType; }
        public Guid GUID { get; }
        internal override StorageType StorageType => dataType switch
        {
            "TEXT" or "URL" or "MULTILINETEXT" => StorageType.String,
            "INTEGER" or "YESNO" => StorageType.Integer,
            _ => StorageType.Double,
        };
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>
        /// Null when no file is set, the file does not exist, or it is not a shared-parameter file
        /// (no line starting with "*META"); otherwise a DefinitionFile for it. Unreadable files throw.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            var path = SharedParametersFilename;
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return null;
            var valid = System.IO.File.ReadLines(path).Any(l => l.StartsWith("*META", StringComparison.Ordinal));
            return valid ? new DefinitionFile(path) : null;
        }
    }

    public class ControlledApplication
    {
        private readonly Application application;
        internal ControlledApplication(Application application) { this.application = application; }
        public string VersionNumber => application?.VersionNumber ?? "2025";
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        internal void RaiseDocumentOpened(Document document)
            => DocumentOpened?.Invoke(application, new DocumentOpenedEventArgs(document));
    }
}
