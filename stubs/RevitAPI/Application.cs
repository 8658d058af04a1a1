// Stand-in for the Revit API (RevitAPI.dll): the application services, shared-parameter file and document events.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    /// <summary>An opened shared-parameter file; only its path is kept.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string filename) { Filename = filename; }
        public string Filename { get; }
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
