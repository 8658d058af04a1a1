using Autodesk.Revit.DB;
using ObveRa.Common.ModelServices;
using System;
using System.IO;

namespace ObveRa.Common.Services.Revit
{
    /// <summary>
    /// Helper class for performing operations on the Revit document
    /// </summary>
    public static class RevitDocumentHelper
    {
        /// <summary>
        /// Retrieves the Revit model (project) name.
        /// 1. Uses Project Information's Name parameter (if not empty/whitespace)
        /// 2. Else, uses the document Title (if not empty/whitespace)
        /// 3. Else, uses PathName minus extension (if not empty/whitespace)
        /// Returns null if nothing found.
        /// </summary>
        public static string GetRevitModelName(Document doc)
        {
            // A null document returns null instead of throwing.
            if (doc == null) return null;

            // Try Project Information Name
            string modelName = doc.ProjectInformation?.Name;
            // Names that are only whitespace fall through to the next source. Accepted names are
            // trimmed.
            if (!string.IsNullOrWhiteSpace(modelName))
                return modelName.Trim();

            // Try Document Title
            if (!string.IsNullOrWhiteSpace(doc.Title))
                return doc.Title.Trim();

            // Try Path Name
            if (!string.IsNullOrEmpty(doc.PathName))
            {
                // PathName is empty for a document that has never been saved.
                string fileName = System.IO.Path.GetFileNameWithoutExtension(doc.PathName);
                if (!string.IsNullOrWhiteSpace(fileName))
                    return fileName.Trim();
            }

            // Nothing usable found
            return null;
        }

        /// <summary>
        /// Saves or synchronizes the current Revit document with its central server or local file.
        /// </summary>
        /// <returns>True if the operation was successful, false if the save or sync failed.</returns>
        public static bool SaveOrSyncWithCentral()
        {

            // Acts on the collector's current document, not on a document passed in.
            var doc = Startup.RevitCollectorService.GetDocument();
            var result = false;

            if (doc == null)
                throw new InvalidOperationException("Document is null.");

            if (doc.IsWorkshared)
            {
                var twco = new TransactWithCentralOptions();
                var sync = new SynchronizeWithCentralOptions();
                // These options release all worksets and checked-out elements after the sync, so
                // the user keeps no ownership.
                var ropts = new RelinquishOptions(true)
                {
                    StandardWorksets = true,
                    ViewWorksets = true,
                    FamilyWorksets = true,
                    UserWorksets = true,
                    CheckedOutElements = true
                };
                sync.SetRelinquishOptions(ropts);
                // Compacting rewrites the central file, which makes the sync slower.
                sync.Compact = true;
                sync.Comment = "Synced via API";

                // Sync failures are logged and swallowed, so the caller only sees false.
                try
                {
                    doc.SynchronizeWithCentral(twco, sync);
                    result = true;
                }
                catch (Exception ex)
                {
                    AppLogger.Instance.AddEx(ex, "Project Sync");
                }
            }
            else
            {
                try
                {
                    // Saving a document that has never been saved throws. That failure is logged
                    // and returns false.
                    doc.Save();
                    result = true;
                }
                catch (Exception ex)
                {
                    AppLogger.Instance.AddEx(ex, "Project Save");
                }
            }
            return result;
        }
    }
}
