/*
 * Reads and writes Revit keynote keys on element types and materials, and keeps up the
 * tab-delimited keynote text file that the document's KeynoteTable loads. Lookups turn an element
 * into its type or material, read KEYNOTE_PARAM, and map that key through the table's loaded
 * entries. Setting a key can retarget the table at a given file, upsert the key's line into that
 * file or into a copy under ConfigurationManager.Location, and reload the table before it writes
 * the parameter. File edits go through one read, mutate, temp-write and File.Replace helper. Revit
 * changes run inside the caller's open transaction if there is one, and otherwise open their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace ObveRa.Common.Utils
{
    /// <summary>
    /// Stateless helpers. Most public entries that need a document fetch the active one from
    /// Startup.RevitCollectorService. ReloadKeynotes, EnsureWritableKeynoteFile and
    /// UpdateKeynoteTablePath take it as an argument instead.
    /// </summary>
    public static class TypeKeynoteUtils
    {
        /// <param name="elementId">Element Id</param>
        /// <returns>Type Keynote Key value or null</returns>
        public static string GetKeynoteValue(ElementId elementId)
        {
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId)
                return null;

            // For an instance this is its type, so the key returned is the type's keynote. An id
            // that names a Material or ElementType is read directly.
            Element typeOrMaterial = ResolveTypeOrMaterial(doc, elementId);
            if (typeOrMaterial == null)
                return null;

            Parameter param = typeOrMaterial.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            string keynoteValue = param?.AsString();
            // A blank or whitespace-only value counts as no keynote, so callers get null both when
            // the key is unset and when it is blank.
            if (!string.IsNullOrWhiteSpace(keynoteValue))
                return keynoteValue;

            return null;
        }

        /// <param name="elementId">Element Id</param>
        /// <returns>Keynote text or null</returns>
        public static string GetKeynoteText(ElementId elementId)
        {
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null) return null;

            string keynoteKey = GetKeynoteValue(elementId);
            if (string.IsNullOrWhiteSpace(keynoteKey)) return null;

            // The text comes from the table's loaded entries. A key that is set on the type but
            // missing from the loaded table gives null, not the key.
            return ResolveKeynoteText(doc, keynoteKey);
        }
        
        /// <summary>
        /// Passes no file path, so the text goes into the table's current file or into a writable
        /// copy made by EnsureWritableKeynoteFile.
        /// </summary>
        public static void SetKeynoteKey(ElementId elementId, string keynoteText, string keynoteKey)
        {
            SetKeynoteKey(elementId, keynoteText, keynoteKey, null);
        }

        /// <summary>
        /// A tab or line break in the key throws ArgumentException, and a named file that doesn't
        /// exist throws FileNotFoundException. A missing document, an invalid id, a blank key, a
        /// failed retarget, no writable file or text that doesn't confirm after reload all return
        /// without assigning anything.
        /// </summary>
        public static void SetKeynoteKey(ElementId elementId, string keynoteText, string keynoteKey, string keynoteFilePath)
        {
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId)
                return;

            if (string.IsNullOrWhiteSpace(keynoteKey))
                return;

            // The key is checked before the file or table is touched, because a tab or newline in
            // it would split the file line into extra fields or lines.
            ValidateKeynoteIdentifier(keynoteKey, nameof(keynoteKey));
            // For example "A\tB\nC" becomes "A B C". Null becomes empty, and empty text skips the
            // file step below, so only the key is assigned.
            keynoteText = NormalizeKeynoteText(keynoteText);

            if (!string.IsNullOrWhiteSpace(keynoteFilePath))
            {
                // Made absolute so that the AreSamePath check and the later upsert both use the
                // same file.
                keynoteFilePath = Path.GetFullPath(keynoteFilePath);
                if (!File.Exists(keynoteFilePath))
                    throw new FileNotFoundException("Keynote file not found.", keynoteFilePath);

                // The table is retargeted only when it points at a different file, or at none. If
                // that load doesn't report Success, the element is left unchanged.
                if (!AreSamePath(GetKeynoteFilePath(), keynoteFilePath)
                    && UpdateKeynoteTablePath(doc, keynoteFilePath) != ExternalResourceLoadStatus.Success)
                {
                    return;
                }
            }

            // The file is only written when the table's current text for this key differs; the
            // table is reloaded even when the file already held the line, since the table may be
            // stale. After the reload, the text is resolved again, and the key is assigned only if
            // the table now reports the requested text, so an element never points at a key whose
            // text failed to load.
            if (!string.IsNullOrWhiteSpace(keynoteText)
                && !string.Equals(ResolveKeynoteText(doc, keynoteKey), keynoteText, StringComparison.Ordinal))
            {
                // With no explicit file, the table's current file is copied into
                // ConfigurationManager.Location and the table is pointed at the copy. A null
                // result means there is no table, no external file or a failed load.
                string sourceFile = !string.IsNullOrWhiteSpace(keynoteFilePath)
                    ? keynoteFilePath
                    : EnsureWritableKeynoteFile(doc, ConfigurationManager.Location);

                if (string.IsNullOrWhiteSpace(sourceFile))
                    return;

                // The returned bool is ignored. Even when the line was already correct, the reload
                // below still runs.
                UpsertKeynoteLine(sourceFile, keynoteKey, keynoteText);
                // By now the table's path is sourceFile, since both branches above retargeted it.
                // So the reload picks up the line just written.
                ReloadKeynotes(doc);

                if (!string.Equals(ResolveKeynoteText(doc, keynoteKey), keynoteText, StringComparison.Ordinal))
                    return;
            }

            // The keynote lives on the type or material. Setting it through an instance id
            // therefore changes it for every element of that type.
            Element typeOrMaterial = ResolveTypeOrMaterial(doc, elementId);
            if (typeOrMaterial == null)
                return;

            Parameter param = typeOrMaterial.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            if (param == null || param.IsReadOnly)
                return;

            // Within the caller's open transaction the value is set there. Otherwise a one-step
            // transaction wraps it.
            if (doc.IsModifiable)
                param.Set(keynoteKey);
            else
            {
                using (Transaction tx = new Transaction(doc, "Update Parameter"))
                {
                    tx.Start();
                    param.Set(keynoteKey);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Stores an empty string, which GetKeynoteValue later reports as null. The keynote file
        /// and table are not changed.
        /// </summary>
        public static void ClearKeynoteKey(ElementId elementId)
        {
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId)
                return;

            Element typeOrMaterial = ResolveTypeOrMaterial(doc, elementId);
            if (typeOrMaterial == null)
                return;

            Parameter param = typeOrMaterial.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            if (param == null || param.IsReadOnly)
                return;

            if (doc.IsModifiable)
                param.Set(string.Empty);
            else
            {
                using (Transaction tx = new Transaction(doc, "Clear Keynote"))
                {
                    tx.Start();
                    param.Set(string.Empty);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Materials and element types carry the keynote themselves and are returned as they are.
        /// Other elements are replaced by their type, and an element whose type id is invalid gives
        /// null.
        /// </summary>
        private static Element ResolveTypeOrMaterial(Document doc, ElementId elementId)
        {
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId)
                return null;

            Element e = doc.GetElement(elementId);
            if (e == null) return null;

            if (e is Material) return e;
            if (e is ElementType) return e;

            ElementId typeId = e.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
                return doc.GetElement(typeId);

            return null;
        }

        /// <summary>
        /// Reads the table as last loaded, not the file on disk. That is why SetKeynoteKey reloads
        /// before it checks the text again. An entry that isn't a KeynoteEntry gives null.
        /// </summary>
        private static string ResolveKeynoteText(Document doc, string keynoteKey)
        {
            if (doc == null || string.IsNullOrWhiteSpace(keynoteKey))
                return null;

            KeynoteTable kt = KeynoteTable.GetKeynoteTable(doc);
            if (kt == null) return null;

            KeyBasedTreeEntry entry = kt.GetKeyBasedTreeEntries()?.FindEntry(keynoteKey);
            return (entry as KeynoteEntry)?.KeynoteText;
        }
        
        /// <summary>
        /// Returns true only when the file was rewritten. Only the first non-blank line whose
        /// trimmed first field matches the key case-insensitively is updated. For example,
        /// "a1\tOld\tA" with key "A1" and text "New" becomes "A1\tNew\tA": the parent field is
        /// kept, fields after the third are dropped, and the caller's key casing is written.
        /// </summary>
        public static bool UpsertKeynoteLine(string filePath, string key, string text)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Key cannot be null or empty.", nameof(key));

            ValidateKeynoteIdentifier(key, nameof(key));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Keynote file not found.", filePath);

            // Normalised so the text can't add fields or lines to the file.
            text = NormalizeKeynoteText(text);

            return UpdateKeynoteFileAtomically(filePath, lines =>
            {
                bool foundKey = false;
                bool changed = false;

                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    string[] parts = line.Split('\t');
                    // Trimming the key field means a line starting " A1 " still matches "A1".
                    if (string.Equals(parts.Length > 0 ? parts[0].Trim() : null, key, StringComparison.OrdinalIgnoreCase))
                    {
                        foundKey = true;

                        string lineText = parts.Length > 1 ? parts[1] : string.Empty;
                        string lineParent = parts.Length > 2 ? parts[2] : null;

                        // If the text is already equal (ordinal), the file is left as it is, even
                        // if the key's casing differs. The call then returns false.
                        if (string.Equals(lineText, text, StringComparison.Ordinal))
                            break;

                        lines[i] = string.IsNullOrEmpty(lineParent)
                            ? key + "\t" + text
                            : $"{key}\t{text}\t{lineParent}";
                        changed = true;
                        break;
                    }
                }

                // A new key is appended at the end with no parent field.
                if (!foundKey)
                {
                    lines.Add(key + "\t" + text);
                    changed = true;
                }

                return changed;
            });
        }

        /// <summary>
        /// Opens the target with FileShare.Read|Delete for the whole operation, so other writers
        /// are kept out between read and replace. The callback edits the line list in place and
        /// returns whether anything changed. When nothing changed the file is not touched.
        /// Otherwise the lines go to a temp file in the same directory, which then replaces the
        /// target through File.Replace.
        /// </summary>
        private static bool UpdateKeynoteFileAtomically(string filePath, Func<List<string>, bool> mutate)
        {
            filePath = Path.GetFullPath(filePath);
            string directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("The keynote file directory could not be resolved.");

            string tempPath = null;
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete))
                {
                    List<string> lines = new List<string>();
                    // The final true leaves the stream open after the reader is disposed, because
                    // the open handle keeps holding the file. Encoding is UTF-8, and a byte order
                    // mark is detected if present.
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            lines.Add(line);
                    }

                    bool changed = mutate(lines);
                    if (!changed)
                        return false;

                    // The name looks like ".keys.txt.<guid>.tmp", beside the target. CreateNew
                    // throws rather than overwrite a file that already exists.
                    tempPath = Path.Combine(directory, "." + Path.GetFileName(filePath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
                    // Writes UTF-8 with no byte order mark and ends every line with a newline. So
                    // a file that had a BOM, or no final newline, differs in those respects after
                    // any change.
                    using (FileStream tempStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (StreamWriter writer = new StreamWriter(tempStream, new System.Text.UTF8Encoding(false), 1024, true))
                    {
                        foreach (string line in lines)
                            writer.WriteLine(line);
                        writer.Flush();
                        // Flush(true) pushes the data to disk before the swap.
                        tempStream.Flush(true);
                    }

                    // No backup file is kept, and metadata errors are ignored.
                    File.Replace(tempPath, filePath, null, true);
                    // Cleared after a successful replace so the finally block won't delete the new
                    // file. If anything fails earlier, the temp file is removed.
                    tempPath = null;
                    return true;
                }
            }
            finally
            {
                TryDeleteFile(tempPath);
            }
        }

        /// <summary>
        /// Upserts rather than appends: an existing key's text is replaced, and no duplicate line
        /// is added.
        /// </summary>
        public static void AppendKeynoteLine(string filePath, string key, string text)
        {
            UpsertKeynoteLine(filePath, key, text);
        }
        
        /// <summary>
        /// Rewrites the matched line as the whole desired line. Unlike UpsertKeynoteLine, an empty
        /// parent removes an existing parent, and a line differing only in key casing or extra
        /// fields is rewritten. It returns true only when the file changed.
        /// </summary>
        public static bool UpsertKeynoteLineWithParent(string filePath, string key, string text, string parentKey)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Key cannot be null or empty.", nameof(key));

            ValidateKeynoteIdentifier(key, nameof(key));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Keynote file not found.", filePath);

            text = NormalizeKeynoteText(text);
            // A null parent becomes empty so it passes validation and produces a two-field line.
            parentKey = parentKey ?? string.Empty;
            ValidateKeynoteIdentifier(parentKey, nameof(parentKey));

            // For example, key "B2", text "Wall" and parent "B" give "B2\tWall\tB". With no parent
            // the result is "B2\tWall".
            string desiredLine = string.IsNullOrEmpty(parentKey)
                ? key + "\t" + text
                : $"{key}\t{text}\t{parentKey}";

            return UpdateKeynoteFileAtomically(filePath, lines =>
            {
                bool foundKey = false;
                bool changed = false;

                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    string[] parts = line.Split('\t');
                        if (!string.Equals(parts.Length > 0 ? parts[0].Trim() : null, key, StringComparison.OrdinalIgnoreCase))
                            continue;

                        foundKey = true;
                        // The whole line is compared ordinally, so any difference in casing,
                        // spacing or fields triggers a rewrite.
                        if (string.Equals(lines[i], desiredLine, StringComparison.Ordinal))
                            break;

                        lines[i] = desiredLine;
                        changed = true;
                        break;
                }

                if (!foundKey)
                {
                    lines.Add(desiredLine);
                    changed = true;
                }

                return changed;
            });
        }

        /// <summary>
        /// When the table's external file exists on disk, the table is reloaded by pointing it at
        /// that same path again through UpdateKeynoteTablePath, whose status is not returned.
        /// Otherwise it reloads from its current source. The path comes from the active document in
        /// Startup.RevitCollectorService, not from doc.
        /// </summary>
        public static void ReloadKeynotes(Document doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            string sourceFile = GetKeynoteFilePath();
            if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
            {
                KeynoteTable table = KeynoteTable.GetKeynoteTable(doc);
                if (table == null)
                    return;

                // Inside the caller's open transaction the table is reloaded there; a second
                // Transaction would throw.
                if (doc.IsModifiable)
                {
                    table.Reload(null);
                    return;
                }

                // Outside any open transaction the reload needs its own, committed at once.
                using (Transaction tx = new Transaction(doc, "Reload Keynote Table"))
                {
                    tx.Start();
                    KeyBasedTreeEntriesLoadResults results = null;
                    table.Reload(results);
                    tx.Commit();
                }
                return;
            }

            // Update path and let Revit load it.
            UpdateKeynoteTablePath(doc, sourceFile);
        }
        /// <summary>
        /// Copies the table's external keynote file into targetFolder under the same file name and
        /// points the table at the copy. A copy already there is reused and not overwritten, so
        /// earlier edits to it remain. Returns null when there is no table, no external file, no
        /// absolute path or a failed load.
        /// </summary>
        public static string EnsureWritableKeynoteFile(Document doc, string targetFolder)
        {
            KeynoteTable KeynoteTable = KeynoteTable.GetKeynoteTable(doc);
            if (KeynoteTable == null)
                return null;

            var externalReference = TryGetKeynoteExternalReference(KeynoteTable);
            if (externalReference == null)
                return null; // No external file defined

            ModelPath modelPath = externalReference.GetAbsolutePath();
            if (modelPath == null) return null;

            string sourceFile = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(targetFolder);

            // File Path
            string destFile = Path.Combine(targetFolder, Path.GetFileName(sourceFile));

            // Copy file to .daldavel folder if not exists
            if (!File.Exists(destFile))
                File.Copy(sourceFile, destFile, false);

            // Update Revit settings to point to the new copy
            if (UpdateKeynoteTablePath(doc, destFile) != ExternalResourceLoadStatus.Success)
                return null;

            return destFile;
        }

        /// <summary>
        /// Throws on a null document, a blank path, a missing file or a missing table. Otherwise it
        /// returns Revit's load status. The reference is made from the absolute path with
        /// PathType.Relative.
        /// </summary>
        public static ExternalResourceLoadStatus UpdateKeynoteTablePath(Document doc, string keynoteTxtPath)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrWhiteSpace(keynoteTxtPath)) throw new ArgumentNullException(nameof(keynoteTxtPath));

            keynoteTxtPath = Path.GetFullPath(keynoteTxtPath);
            if (!File.Exists(keynoteTxtPath))
                throw new FileNotFoundException("Keynote file not found.", keynoteTxtPath);

            KeynoteTable kt = KeynoteTable.GetKeynoteTable(doc);
            if (kt == null)
                throw new InvalidOperationException("KeynoteTable.GetKeynoteTable(doc) returned null.");

            ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(keynoteTxtPath);

            ExternalResourceReference extRef = ExternalResourceReference.CreateLocalResource(
                doc,
                ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable,
                mp,
                PathType.Relative
            );

            if (extRef == null)
                throw new InvalidOperationException("ExternalResourceReference.CreateLocalResource returned null.");

            // Inside the caller's transaction, a SubTransaction lets a failed load be rolled back
            // without undoing the caller's other changes. Otherwise a Transaction of its own is
            // committed only on Success.
            if (doc.IsModifiable)
            {
                using (SubTransaction subTx = new SubTransaction(doc))
                {
                    subTx.Start();
                    KeyBasedTreeEntriesLoadResults results = null;
                    var loadResult = kt.LoadFrom(extRef, results); if (loadResult != ExternalResourceLoadStatus.Success)
                    {
                        subTx.RollBack();
                        return loadResult;
                    }

                    subTx.Commit();
                    return loadResult;
                }
            }
            else
            {
                KeyBasedTreeEntriesLoadResults results = null;

                using (Transaction tx = new Transaction(doc, "Update Keynote Table Path"))
                {
                    tx.Start();

                    var loadResult = kt.LoadFrom(extRef, results); if (loadResult != ExternalResourceLoadStatus.Success)
                    {
                        tx.RollBack();
                        return loadResult;
                    }

                    tx.Commit();
                    return loadResult;
                }
            }
        }
        
        /// <summary>
        /// Returns null when there is no active document, no table, no external file reference on
        /// the table, or no absolute path.
        /// </summary>
        public static string GetKeynoteFilePath()
        {
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null) return null;

            KeynoteTable kt = KeynoteTable.GetKeynoteTable(doc);
            if (kt == null) return null;

            var externalReference = TryGetKeynoteExternalReference(kt);
            if (externalReference == null)
                return null; // No external file defined

            ModelPath modelPath = externalReference.GetAbsolutePath();
            if (modelPath == null) return null;

            return ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
        }

        /// <summary>
        /// Only a table that is an external file reference gives a reference. A table without one
        /// gives null.
        /// </summary>
        private static ExternalFileReference TryGetKeynoteExternalReference(KeynoteTable kt)
        {
            if (kt == null || !((Element)kt).IsExternalFileReference())
                return null;

            return ((Element)kt).GetExternalFileReference();
        }

        /// <summary>
        /// Order of precedence: the trimmed "KeynoteFilePath" value from extensible storage, then
        /// the document's keynote file, then the fallback file. None of these is checked here for
        /// existence.
        /// </summary>
        public static string GetSavedKeynoteFilePathOrDocumentDefault()
        {
            string savedPath = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("KeynoteFilePath");
            if (!string.IsNullOrWhiteSpace(savedPath))
                return savedPath.Trim();

            string documentPath = GetKeynoteFilePath();
            if (!string.IsNullOrWhiteSpace(documentPath))
                return documentPath;

            return GetOrCreateDaldavelKeynotesFilePath();
        }

        /// <summary>
        /// Same result as GetSavedKeynoteFilePathOrDocumentDefault.
        /// </summary>
        public static string GetResolvedKeynoteFilePathForSync()
        {
            return GetSavedKeynoteFilePathOrDocumentDefault();
        }

        /// <summary>
        /// Creates the folder and an empty file if they are missing. Failures are only logged, and
        /// the path is returned anyway, so it may not exist.
        /// </summary>
        public static string GetOrCreateDaldavelKeynotesFilePath()
        {
            string fallbackPath = Path.Combine(ConfigurationManager.Location, "daldavel_keynotes.txt");
            try
            {
                if (!Directory.Exists(ConfigurationManager.Location))
                    Directory.CreateDirectory(ConfigurationManager.Location);

                if (!File.Exists(fallbackPath))
                    File.WriteAllText(fallbackPath, string.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Failed to create fallback keynote file in .daldavel folder");
            }

            return fallbackPath;
        }

        /// <summary>
        /// Checks in this order: non-blank, a resolvable full path after trimming, existence, a
        /// .txt extension in any case, then write access. The first failure logs a reason and
        /// returns false with a message for the user.
        /// </summary>
        public static bool TryValidateKeynoteFilePath(string filePath, out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return FailKeynotePathValidation(filePath, "empty path", "Invalid Path: Select a keynote .txt file.", out errorMessage);

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(filePath.Trim());
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Invalid keynote path '" + ToLogValue(filePath) + "'");
                errorMessage = "Invalid Path: The keynote file location is not valid. Browse to choose a different location.";
                return false;
            }

            if (!File.Exists(fullPath))
                return FailKeynotePathValidation(fullPath, "file not found", "Invalid File: The keynote file could not be found. Browse to choose a different location.", out errorMessage);

            if (!string.Equals(Path.GetExtension(fullPath), ".txt", StringComparison.OrdinalIgnoreCase))
                return FailKeynotePathValidation(fullPath, "not a .txt file", "Invalid File: Select a keynote .txt file.", out errorMessage);

            if (!HasWritePermission(fullPath))
                return FailKeynotePathValidation(fullPath, "write access unavailable", "Invalid File: The keynote file cannot be opened for writing. Browse to choose a different location.", out errorMessage);

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// A missing file falls back to a test on its directory. A read-only attribute gives false.
        /// Otherwise the file is opened for writing and closed again without writing, so locks and
        /// access rights are probed. Exceptions are logged and give false.
        /// </summary>
        public static bool HasWritePermission(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            try
            {
                filePath = Path.GetFullPath(filePath);
                string directory = Path.GetDirectoryName(filePath) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(directory))
                    return false;

                if (!File.Exists(filePath))
                    return HasWritePermissionOnDirectory(directory);

                FileAttributes attributes = File.GetAttributes(filePath);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    return false;

                // FileMode.Open never creates the file. The open fails if another handle denies
                // write sharing.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                }

                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "File write access check failed for '" + ToLogValue(filePath) + "'");
                return false;
            }
        }

        /// <summary>
        /// Proves access by creating and deleting a GUID-named .tmp file. A missing directory or
        /// any exception gives false, and nothing is logged.
        /// </summary>
        public static bool HasWritePermissionOnDirectory(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                    return false;

                string testPath = Path.Combine(directoryPath, Guid.NewGuid().ToString() + ".tmp");
                using (File.Create(testPath))
                {
                }

                File.Delete(testPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool EnsureKeynoteFileUpToDate(string desiredPath)
        {
            // Same check as TryEnsureKeynoteFileUpToDate, with the message discarded.
            return TryEnsureKeynoteFileUpToDate(desiredPath, out _);
        }

        /// <summary>
        /// Always loads the file into the table, even when the table already points there, unlike
        /// the AreSamePath shortcut in SetKeynoteKey. Any status other than Success, or any
        /// exception, gives false and a message for the user.
        /// </summary>
        public static bool TryEnsureKeynoteFileUpToDate(string desiredPath, out string errorMessage)
        {
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null)
                return FailKeynotePathValidation(desiredPath, "no active Revit document", "The keynote file could not be loaded because no Revit document is active.", out errorMessage);

            if (string.IsNullOrWhiteSpace(desiredPath))
                return FailKeynotePathValidation(desiredPath, "empty path", "Invalid Path: Select a keynote .txt file.", out errorMessage);

            try
            {
                desiredPath = Path.GetFullPath(desiredPath);
                if (!File.Exists(desiredPath))
                    return FailKeynotePathValidation(desiredPath, "file not found while loading", "Invalid File: The keynote file could not be found. Browse to choose a different location.", out errorMessage);

                ExternalResourceLoadStatus loadStatus = UpdateKeynoteTablePath(doc, desiredPath);
                if (loadStatus != ExternalResourceLoadStatus.Success)
                    return FailKeynotePathValidation(desiredPath, "Revit load status " + loadStatus, "Invalid File: Revit could not load the keynote file. Browse to choose a different location.", out errorMessage);

                errorMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Keynote file load failed for '" + ToLogValue(desiredPath) + "'");
                errorMessage = "Invalid File: Revit could not load the keynote file. Browse to choose a different location.";
                return false;
            }
        }

        /// <summary>
        /// Null and empty pass, which lets an empty parent key through.
        /// </summary>
        private static void ValidateKeynoteIdentifier(string value, string parameterName)
        {
            if (!string.IsNullOrEmpty(value) && value.IndexOfAny(InvalidKeynoteIdentifierCharacters) >= 0)
                throw new ArgumentException("Keynote identifiers cannot contain tabs or line breaks.", parameterName);
        }

        /// <summary>
        /// Null gives empty. Each tab, carriage return or line feed becomes one space, so the
        /// length is kept.
        /// </summary>
        private static string NormalizeKeynoteText(string text)
        {
            return (text ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly.
        /// </summary>
        private static bool FailKeynotePathValidation(string filePath, string reason, string message, out string errorMessage)
        {
            errorMessage = message;
            AppLogger.Instance.AddInformation("Keynote path validation failed (" + reason + "). Path: '" + ToLogValue(filePath) + "'");
            return false;
        }

        private static string ToLogValue(string value)
        {
            // Line breaks become spaces so a value can't split a log entry. Null or empty is shown
            // as "<empty>".
            return string.IsNullOrEmpty(value) ? "<empty>" : value.Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Null or empty paths are ignored, and any failure to delete is swallowed.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares full paths, with trailing separators trimmed, case-insensitively. For example
        /// "C:\K\a.txt" and "c:\k\A.TXT\" are equal. A blank side gives false, so a table with no
        /// file counts as different. If path resolution throws, it falls back to comparing the
        /// trimmed strings.
        /// </summary>
        private static bool AreSamePath(string path1, string path2)
        {
            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
                return false;

            try
            {
                string fullPath1 = Path.GetFullPath(path1).TrimEnd(new[] { '\\', '/' });
                string fullPath2 = Path.GetFullPath(path2).TrimEnd(new[] { '\\', '/' });
                return string.Equals(fullPath1, fullPath2, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(path1.Trim(), path2.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Characters that would break the tab-and-line layout of a keynote file if they appeared
        /// in a key.
        /// </summary>
        private static readonly char[] InvalidKeynoteIdentifierCharacters = { '\t', '\r', '\n' };
    }
}
