// Stand-in for the Revit API (RevitAPI.dll): the keynote table, external resource references and model paths.
namespace Autodesk.Revit.DB
{
    public enum ExternalResourceLoadStatus { Uninitialized = 0, Success = 1, ResourceAlreadyCurrent = 2, Failure = 3 }

    public enum PathType { Absolute = 0, Relative = 1 }

    /// <summary>Holds a file path.</summary>
    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
        public override string ToString() => Path;
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath)
            => string.IsNullOrEmpty(strPath) ? throw new ArgumentException("The path is empty.", nameof(strPath)) : new ModelPath(strPath);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
            => path?.Path ?? throw new ArgumentNullException(nameof(path));
    }

    public class ExternalFileReference
    {
        private readonly string path;
        internal ExternalFileReference(string path) { this.path = path; }
        public ModelPath GetAbsolutePath() => new ModelPath(path);
    }

    public class ExternalResourceType
    {
        internal ExternalResourceType(string name) { Name = name; }
        internal string Name { get; }
    }

    public class ExternalResourceTypes
    {
        public class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType KeynoteTable { get; } = new ExternalResourceType("KeynoteTable");
        }
    }

    /// <summary>A reference to a local file (kept as a full path whatever PathType is given).</summary>
    public class ExternalResourceReference
    {
        private ExternalResourceReference(string path, ExternalResourceType type) { FilePath = path; ResourceType = type; }
        internal string FilePath { get; }
        internal ExternalResourceType ResourceType { get; }

        public static ExternalResourceReference CreateLocalResource(Document doc, ExternalResourceType resourceType, ModelPath path, PathType pathType)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (resourceType == null) throw new ArgumentNullException(nameof(resourceType));
            if (path == null) throw new ArgumentNullException(nameof(path));
            return new ExternalResourceReference(System.IO.Path.GetFullPath(path.Path), resourceType);
        }
    }

    /// <summary>
    /// This class is empty in this stub, while Revit's class reports what went wrong in a load,
    /// such as file syntax errors.
    /// </summary>
    public class KeyBasedTreeEntriesLoadResults { }

    public class KeyBasedTreeEntry
    {
        internal KeyBasedTreeEntry(string key, string parentKey) { Key = key; ParentKey = parentKey; }
        public string Key { get; }
        public string ParentKey { get; }
    }

    public class KeynoteEntry : KeyBasedTreeEntry
    {
        internal KeynoteEntry(string key, string text, string parentKey) : base(key, parentKey) { KeynoteText = text; }
        public string KeynoteText { get; }
    }

    public class KeyBasedTreeEntries : IEnumerable<KeyBasedTreeEntry>
    {
        private readonly List<KeyBasedTreeEntry> entries;
        internal KeyBasedTreeEntries(List<KeyBasedTreeEntry> entries) { this.entries = entries; }
        /// <summary>Exact (ordinal) key match; null when absent.</summary>
        public KeyBasedTreeEntry FindEntry(string key) => entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.Ordinal));
        public IEnumerator<KeyBasedTreeEntry> GetEnumerator() => entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A table read from a tab-separated file: one "key TAB text [TAB parentKey]" per non-blank line
    /// (first occurrence of a key wins). LoadFrom/Reload need an open transaction and re-read the
    /// file; a missing or unreadable file gives Failure and leaves the table as it was.
    /// </summary>
    public class KeyBasedTreeEntryTable : Element
    {
        private List<KeyBasedTreeEntry> entries = new List<KeyBasedTreeEntry>();
        private string path;

        internal KeyBasedTreeEntryTable(string name) : base(name) { }

        public KeyBasedTreeEntries GetKeyBasedTreeEntries() => new KeyBasedTreeEntries(entries.ToList());

        /// <summary>
        /// The loadResults argument is ignored here, and Reload ignores it too; in Revit that
        /// object is filled with the syntax errors and entry problems found while loading.
        /// </summary>
        public ExternalResourceLoadStatus LoadFrom(ExternalResourceReference resourceReference, KeyBasedTreeEntriesLoadResults loadResults)
        {
            if (resourceReference == null) throw new ArgumentNullException(nameof(resourceReference));
            RequireTransaction();
            return Load(resourceReference.FilePath);
        }

        public ExternalResourceLoadStatus Reload(KeyBasedTreeEntriesLoadResults loadResults)
        {
            RequireTransaction();
            return path == null ? ExternalResourceLoadStatus.Failure : Load(path);
        }

        private ExternalResourceLoadStatus Load(string file)
        {
            List<KeyBasedTreeEntry> loaded;
            try { loaded = Parse(System.IO.File.ReadAllLines(file)); }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            { return ExternalResourceLoadStatus.Failure; }
            var (oldEntries, oldPath) = (entries, path);
            entries = loaded; path = file;
            Document?.RecordUndo(() => { entries = oldEntries; path = oldPath; });
            return ExternalResourceLoadStatus.Success;
        }

        private static List<KeyBasedTreeEntry> Parse(string[] lines)
        {
            var list = new List<KeyBasedTreeEntry>();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split('\t');
                var key = parts[0].Trim();
                if (key.Length == 0 || list.Any(e => e.Key == key)) continue;
                var parent = parts.Length > 2 && parts[2].Trim().Length > 0 ? parts[2].Trim() : null;
                list.Add(new KeynoteEntry(key, parts.Length > 1 ? parts[1] : string.Empty, parent));
            }
            return list;
        }

        public override bool IsExternalFileReference() => path != null;
        public override ExternalFileReference GetExternalFileReference() => path != null ? new ExternalFileReference(path) : null;
        internal override bool IsViewable => false;
    }

    /// <summary>Every Document holds one (created with it); GetKeynoteTable returns null if a host removed it.</summary>
    public class KeynoteTable : KeyBasedTreeEntryTable
    {
        internal KeynoteTable() : base("Keynote Table") { }
        public static KeynoteTable GetKeynoteTable(Document document)
            => document?.Elements.OfType<KeynoteTable>().FirstOrDefault();
    }
}
