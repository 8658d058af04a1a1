/*
 * Manages the per-project choice of shared parameters and Revit's shared-parameter file setting.
 * Schedule columns from the API, or a built-in stub list, become MhSharedParameterDefinition rows,
 * and the enabled ids are saved as JSON under ProjectSettingsService's state key.
 * ResolveParameterStatus and GetPendingChanges compare the enabled ids with the saved state, with
 * the open document's bindings and with the file's PARAM lines. TryUpdateSharedParametersFile
 * passes the missing rows to SharedParametersFileHelper to append, and the path setter and
 * ReloadSharedParameterFile point Revit at the file and make it read the file again.
 */
using Autodesk.Revit.DB;
using ObveRa.Common;
using ObveRa.Common.Models;
using ObveRa.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObveRa.Common.Service
{
    public static class SharedParametersSyncService
    {
        /// <summary>
        /// Bad stored data never surfaces as null or as an exception here. Blank text, JSON that
        /// fails to parse and a JSON null each give a new empty MhSharedParamsProjectState.
        /// </summary>
        public static MhSharedParamsProjectState ReadProjectState()
        {
            string raw = ProjectSettingsService.GetValue(ProjectSettingsService.MhSharedParamsStateKey);
            if (string.IsNullOrWhiteSpace(raw))
                return new MhSharedParamsProjectState();

            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MhSharedParamsProjectState>(raw)
                       ?? new MhSharedParamsProjectState();
            }
            catch
            {
                return new MhSharedParamsProjectState();
            }
        }

        public static void SaveProjectState(MhSharedParamsProjectState state)
        {
            // A null state is saved as an empty one, so a later ReadProjectState still yields a
            // usable object.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(state ?? new MhSharedParamsProjectState());
            ProjectSettingsService.SetValue(ProjectSettingsService.MhSharedParamsStateKey, json);
        }

        /// <summary>
        /// Reads Revit's "Shared Parameters File" path (same as Manage → Project Parameters → Shared Parameters).
        /// </summary>
        public static string GetDocumentSharedParametersFilePath()
        {
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null)
                return null;

            // A blank setting means Revit has no shared-parameter file, and callers get null
            // instead of whitespace.
            string path = doc.Application.SharedParametersFilename;
            return string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        }

        /// <summary>
        /// Validates the file and sets Revit's "Shared Parameters File" location (Manage → Shared Parameters).
        /// </summary>
        public static bool TrySetDocumentSharedParametersFilePath(string filePath, out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = "Invalid File: Please select a Shared Parameters file location.";
                return false;
            }

            string fullPath;
            try
            {
                // GetFullPath resolves a relative path against the process's current directory and
                // throws on a malformed path; that exception text becomes the user-facing message.
                fullPath = System.IO.Path.GetFullPath(filePath.Trim());
            }
            catch (Exception ex)
            {
                errorMessage = "Invalid File: " + ex.Message;
                return false;
            }

            if (!System.IO.File.Exists(fullPath))
            {
                errorMessage =
                    "Invalid File: The file could not be found. Browse to choose a different location.";
                return false;
            }

            // The document is checked after the file tests, so a bad path is reported even when no
            // document is open.
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (doc == null)
            {
                errorMessage = "No active Revit document.";
                return false;
            }

            try
            {
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                // The current setting is kept so that a file Revit cannot open can be undone
                // further down.
                string previousPath = app.SharedParametersFilename;
                // The comparison ignores case, as Windows paths do, and an equal path takes the
                // clear-and-reassign branch.
                if (!string.Equals(app.SharedParametersFilename, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    app.SharedParametersFilename = fullPath;
                }
                else
                {
                    // Clearing first forces Revit to re-read the file when the path is unchanged.
                    app.SharedParametersFilename = string.Empty;
                    app.SharedParametersFilename = fullPath;
                }

                try
                {
                    // Opening the file is the real validation. A non-null DefinitionFile means
                    // Revit parsed it, while null or an exception falls through to restoring
                    // previousPath.
                    DefinitionFile definitionFile = app.OpenSharedParameterFile();
                    if (definitionFile != null)
                    {
                        errorMessage = null;
                        return true;
                    }
                }
                catch (Exception readEx)
                {
                    // The read error is only logged, and the user gets the generic message below.
                    AppLogger.Instance.AddEx(readEx, "Revit could not read the shared parameters file");
                }

                // Revit is pointed back at the file it had, so an unreadable choice loses nothing.
                app.SharedParametersFilename = previousPath;
                errorMessage =
                    "Invalid File: Revit could not read the shared parameters file contents. Verify the file or browse to choose a different file.";
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from assigning or restoring the path end here, and their text is
                // passed to the user.
                AppLogger.Instance.AddEx(ex, "Failed to set shared parameters file path in Revit");
                errorMessage = "Failed to update Revit shared parameters file: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads the parameter catalog from the API, falling back to the stub catalog.
        /// </summary>
        public static async Task<List<MhSharedParameterDefinition>> GetAvailableParametersAsync(string projectId)
        {
            // The API is tried only when it exists and a project id is given. A null catalog falls
            // back to the stub list, while an exception from the call propagates to the awaiting
            // caller.
            if (Startup.ApiService != null && !string.IsNullOrWhiteSpace(projectId))
            {
                var catalog = await Startup.ApiService.GetMhSharedParametersAsync(projectId);
                if (catalog != null)
                    return catalog;
            }

            return GetStubCatalog();
        }

        /// <summary>
        /// Populates Preparation list from the same merged columns as the schedule grid on Select Specifications.
        /// Include: ProjectField, SpecialCompanyField, DaldavelDecisionField / DaldavelInformationField (Daldavel),
        /// CompanyDecisionField / CompanyInformationField (Company).
        /// </summary>
        public static List<MhSharedParameterDefinition> MapScheduleColumnsToDefinitions(
            IEnumerable<ScheduleCustomColumn> columns)
        {
            // Columns that TryResolveCategory rejects are skipped, so the result can be shorter
            // than the input; null input gives an empty list.
            var result = new List<MhSharedParameterDefinition>();
            if (columns == null)
                return result;

            foreach (var column in columns)
            {
                if (!TryResolveCategory(column, out MhParameterCategory category))
                    continue;

                // RevitParamName comes from the display name, so columns whose names normalize
                // alike share one name. For example, "Fire Rating" and "Fire-Rating" both give
                // MH_Fire_Rating, and the file helper adds only the first one it meets.
                result.Add(new MhSharedParameterDefinition
                {
                    Id = column.Id,
                    DisplayName = column.Name,
                    RevitParamName = ToRevitParamName(column.Name),
                    Category = category,
                    FieldSource = column.FieldSource,
                    CategoryIcon = GetCategoryIcon(category),
                    CompanyLogoUrl = ResolveCompanyLogoUrl(column),
                    SettingTypeIcon = ResolveSettingTypeIcon(column),
                    RevitDataType = ResolveRevitDataType(column),
                    Order = column.Order
                });
            }

            return result;
        }

        /// <summary>
        /// Maps API <see cref="ScheduleCustomColumn.FieldSource"/> to MH parameter groups.
        /// Excludes PredefinedField and other non–shared-parameter sources.
        /// </summary>
        internal static bool TryResolveCategory(ScheduleCustomColumn column, out MhParameterCategory category)
        {
            // ProjectData here is only a placeholder and carries meaning only when the method
            // returns true.
            category = MhParameterCategory.ProjectData;

            if (column == null || string.IsNullOrWhiteSpace(column.FieldSource))
                return false;

            // DataSource and FieldSource are compared ordinally, so values in other casing, such
            // as "daldavel", are rejected.
            if (string.Equals(column.DataSource, "Daldavel", StringComparison.Ordinal))
            {
                switch (column.FieldSource)
                {
                    case "ProjectField":
                        category = MhParameterCategory.ProjectData;
                        return true;
                    case "SpecialCompanyField":
                        category = MhParameterCategory.SpecialCompanyData;
                        return true;
                    case "DaldavelDecisionField":
                    case "DaldavelInformationField":
                        category = MhParameterCategory.ProductData;
                        return true;
                }
            }

            // Company decision and information fields both map to CompanyData. A Daldavel
            // DataSource with a company FieldSource, or any other pair, ends in false.
            if (string.Equals(column.DataSource, "Company", StringComparison.Ordinal)
                && (column.FieldSource == "CompanyDecisionField" || column.FieldSource == "CompanyInformationField"))
            {
                category = MhParameterCategory.CompanyData;
                return true;
            }

            return false;
        }

        internal static string ToRevitParamName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return "MH_Unknown";

            // Each run of characters outside ASCII letters and digits becomes one underscore, and
            // underscores at the edges are then trimmed. For example, " Unit Cost ($) " gives
            // Unit_Cost_, then Unit_Cost, then MH_Unit_Cost; "Größe" gives MH_Gr_e; and "%%"
            // leaves nothing, so MH_Unknown.
            string clean = Regex.Replace(displayName.Trim(), @"[^A-Za-z0-9]+", "_");
            clean = clean.Trim('_');
            return string.IsNullOrWhiteSpace(clean) ? "MH_Unknown" : "MH_" + clean;
        }

        internal static string ToMaterialRevitParamName(string typeRevitParamName)
        {
            if (string.IsNullOrWhiteSpace(typeRevitParamName))
                return "MH_M_Unknown";

            // The MH_M_ test must come before the MH_ test, or MH_M_Cost would become MH_M_M_Cost;
            // checked in this order, a second call changes nothing. MH_Cost gives MH_M_Cost.
            if (typeRevitParamName.StartsWith("MH_M_", StringComparison.Ordinal))
                return typeRevitParamName;

            if (typeRevitParamName.StartsWith("MH_", StringComparison.Ordinal))
                return "MH_M_" + typeRevitParamName.Substring(3);

            // A name without the prefix also gets MH_M_, so Cost gives MH_M_Cost, the same result
            // as MH_Cost.
            return "MH_M_" + typeRevitParamName;
        }

        private static string GetCategoryIcon(MhParameterCategory category)
        {
            switch (category)
            {
                case MhParameterCategory.ProjectData:
                    return "project-data";
                case MhParameterCategory.CompanyData:
                    return "company-data";
                case MhParameterCategory.SpecialCompanyData:
                    return "special-company-data";
                case MhParameterCategory.ProductData:
                    return "product-data";
                // Any unlisted enum value falls back to the ProjectData icon.
                default:
                    return "project-data";
            }
        }

        /// <summary>
        /// Schedule column company logo URL, returned only for company columns.
        /// </summary>
        internal static string ResolveCompanyLogoUrl(ScheduleCustomColumn column)
        {
            // A null column or a blank URL gives null before any company check.
            if (string.IsNullOrWhiteSpace(column?.companyLogoUrl))
                return null;

            // A column counts as company from either its metadata column type, ignoring case, or
            // its DataSource, matched exactly.
            bool isCompany =
                string.Equals(column.fieldMetaData?.columnType, "Company", StringComparison.OrdinalIgnoreCase)
                || string.Equals(column.DataSource, "Company", StringComparison.Ordinal);

            return isCompany ? column.companyLogoUrl.Trim() : null;
        }

        /// <summary>
        /// Maps a FieldSource to tooltip text; any other source, including null, gives null.
        /// </summary>
        internal static string ResolveFieldTypeTooltip(string fieldSource)
        {
            if (string.Equals(fieldSource, "DaldavelDecisionField", StringComparison.Ordinal)
                || string.Equals(fieldSource, "CompanyDecisionField", StringComparison.Ordinal))
                return "Decision field";
            if (string.Equals(fieldSource, "DaldavelInformationField", StringComparison.Ordinal)
                || string.Equals(fieldSource, "CompanyInformationField", StringComparison.Ordinal))
                return "Information field";
            return null;
        }

        private static string ResolveSettingTypeIcon(ScheduleCustomColumn column)
        {
            // "Bounded" in either DataType or the metadata Type, ignoring case, marks a list-type
            // column; everything else, including a null column, is text-type.
            bool isBounded = string.Equals(column?.DataType, "Bounded", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(column?.fieldMetaData?.Type, "Bounded", StringComparison.OrdinalIgnoreCase);
            return isBounded ? "list-type" : "text-type";
        }

        private static string ResolveRevitDataType(ScheduleCustomColumn column)
        {
            // Only the listed DataType spellings map to numeric, integer or yes/no, ignoring case;
            // anything else, such as "Currency" or null, stays TEXT. The result becomes the
            // DATATYPE field of the PARAM line the file helper writes.
            if (string.Equals(column?.DataType, "Number", StringComparison.OrdinalIgnoreCase)
                || string.Equals(column?.DataType, "Numeric", StringComparison.OrdinalIgnoreCase)
                || string.Equals(column?.DataType, "Double", StringComparison.OrdinalIgnoreCase))
                return "NUMBER";

            if (string.Equals(column?.DataType, "Integer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(column?.DataType, "Int", StringComparison.OrdinalIgnoreCase))
                return "INTEGER";

            if (string.Equals(column?.DataType, "YesNo", StringComparison.OrdinalIgnoreCase)
                || string.Equals(column?.DataType, "Boolean", StringComparison.OrdinalIgnoreCase))
                return "YESNO";

            return "TEXT";
        }

        /// <summary>
        /// Resolves the Status column state: NotEnabled (not configured for this project),
        /// Active (saved or already defined in the project), ExistingInFile or New
        /// (needs to be added to the file before a batch transfer).
        /// </summary>
        public static MhParameterStatus ResolveParameterStatus(
            MhSharedParameterDefinition definition,
            MhSharedParamsProjectState projectState,
            string sharedParamsFilePath,
            MhSharedParamsProjectState savedState = null)
        {
            if (definition == null)
                return MhParameterStatus.NotEnabled;

            // The "!= true" test also covers a null state or a null id set, so any row not shown
            // to be enabled is NotEnabled.
            if (projectState?.EnabledParameterIds?.Contains(definition.Id) != true)
                return MhParameterStatus.NotEnabled;

            // Enabled rows stay Active until the user saves (no flip-flop as file / Revit data changes).
            savedState = savedState ?? ReadProjectState();
            // Ids already in the saved state return Active before any document or file lookup.
            if (savedState.EnabledParameterIds.Contains(definition.Id))
                return MhParameterStatus.Active;

            // The document's bindings are checked before the file, so a parameter already bound in
            // the project is Active even if the file lacks it.
            if (IsParamActiveInProject(definition.RevitParamName))
                return MhParameterStatus.Active;

            // Reached only for rows that are enabled, unsaved and unbound; a matching name in the
            // file means nothing has to be appended.
            if (IsParamInSharedFile(definition.RevitParamName, sharedParamsFilePath))
                return MhParameterStatus.ExistingInFile;

            return MhParameterStatus.New;
        }

        /// <summary>
        /// Validates the file path: must be non-empty, valid, exist, and be writable.
        /// On failure, <paramref name="errorMessage"/> holds a user-facing explanation.
        /// </summary>
        public static bool TryValidateFileAccess(string filePath, out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = "Invalid File: Please select a Shared Parameters file location. Browse to choose a different location.";
                return false;
            }

            string fullPath;
            try
            {
                fullPath = System.IO.Path.GetFullPath(filePath.Trim());
            }
            catch (Exception ex)
            {
                errorMessage = "Invalid File: " + ex.Message;
                return false;
            }

            // TryUpdateSharedParametersFile can create a missing file from a template, but this
            // check requires the file to exist already.
            if (!System.IO.File.Exists(fullPath))
            {
                errorMessage = "Invalid File: The file could not be found. Browse to choose a different location.";
                return false;
            }

            // Write access matters because the update path rewrites the whole file with
            // File.WriteAllLines.
            if (!TypeKeynoteUtils.HasWritePermission(fullPath))
            {
                errorMessage = "Invalid File: This file does not have write permission. Browse to choose a different location.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        public static MhPendingParamsChange GetPendingChanges(
            IEnumerable<MhSharedParameterDefinition> definitions,
            IEnumerable<string> enabledParameterIds,
            string sharedParamsFilePath)
        {
            // Ids are matched ordinally, so ids that differ only in case are distinct.
            var enabledSet = new HashSet<string>(enabledParameterIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var savedState = ReadProjectState();
            var newFields = new List<string>();
            var existingFields = new List<string>();

            foreach (var def in definitions ?? Enumerable.Empty<MhSharedParameterDefinition>())
            {
                // Rows not enabled now, or already saved, are skipped, so only newly enabled rows
                // are listed.
                if (!enabledSet.Contains(def.Id) || savedState.EnabledParameterIds.Contains(def.Id))
                    continue;

                // Every row gets its own probe state holding the full enabled set, so
                // ResolveParameterStatus sees the row as enabled. The savedState read once above
                // is passed along instead of reading storage for each row.
                var probeState = new MhSharedParamsProjectState { EnabledParameterIds = new HashSet<string>(enabledSet, StringComparer.Ordinal) };
                MhParameterStatus status = ResolveParameterStatus(def, probeState, sharedParamsFilePath, savedState);
                // For example, "Fire Rating (MH_Fire_Rating)".
                string line = def.DisplayName + " (" + def.RevitParamName + ")";

                switch (status)
                {
                    case MhParameterStatus.New:
                        newFields.Add(line);
                        break;
                    case MhParameterStatus.ExistingInFile:
                        existingFields.Add(line);
                        break;
                    // Active rows, already bound in the open document, appear in neither list.
                    default:
                        break;
                }
            }

            return new MhPendingParamsChange { NewFields = newFields, ExistingFields = existingFields };
        }

        public static Task<bool> TryUpdateSharedParametersFileAsync(
            IEnumerable<MhSharedParameterDefinition> definitions,
            IEnumerable<string> enabledParameterIds,
            string sharedParamsFilePath)
        {
            // Runs synchronously on the caller's thread and wraps the result in a completed task;
            // the error message is discarded.
            return Task.FromResult(TryUpdateSharedParametersFile(
                definitions, enabledParameterIds, sharedParamsFilePath, out _));
        }

        /// <summary>
        /// Synchronous variant for call sites that can't await.
        /// </summary>
        public static bool TryUpdateSharedParametersFile(
            IEnumerable<MhSharedParameterDefinition> definitions,
            IEnumerable<string> enabledParameterIds,
            string sharedParamsFilePath,
            out string errorMessage)
        {
            // Only enabled definitions with a nonblank RevitParamName are written. Each gets a
            // type entry and an MH_M_ material entry, and any name already present, ignoring case,
            // is skipped.
            return SharedParametersFileHelper.TryEnsureParameters(
                sharedParamsFilePath, definitions, enabledParameterIds, out errorMessage);
        }

        public static Task AppendAndLoadAsync(IEnumerable<string> enabledParameterIds, string sharedParamsFilePath)
        {
            // A blank path does nothing. Otherwise Revit is pointed at the file, and both the
            // outcome and the message of that attempt are dropped.
            if (string.IsNullOrWhiteSpace(sharedParamsFilePath))
                return Task.CompletedTask;

            TrySetDocumentSharedParametersFilePath(sharedParamsFilePath, out _);
            return Task.CompletedTask;
        }

        public static DefinitionFile ReloadSharedParameterFile(Document doc)
        {
            if (doc == null)
                return null;

            var app = doc.Application;
            string path = app.SharedParametersFilename;
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // Uses the same clear-then-reassign step as the path setter so that Revit reads the
            // file contents again. Exceptions from OpenSharedParameterFile are not caught here.
            app.SharedParametersFilename = string.Empty;
            app.SharedParametersFilename = path;
            return app.OpenSharedParameterFile();
        }

        /// <summary>
        /// These rows are used when no API service or project id is available or the API returns
        /// null. Their ids are fixed, and the file helper derives each GUID from the id, so the
        /// written GUIDs stay the same across runs.
        /// </summary>
        internal static List<MhSharedParameterDefinition> GetStubCatalog()
        {
            return new List<MhSharedParameterDefinition>
            {
                new MhSharedParameterDefinition
                {
                    // The id seeds the GUID of the type entry, and the id plus ":material" seeds
                    // the GUID of the MH_M_ entry. Changing an id changes the GUID written for any
                    // name not yet in the file.
                    Id = "approval-status",
                    DisplayName = "Approval Status",
                    RevitParamName = "MH_Approval_Status",
                    Category = MhParameterCategory.ProjectData,
                    CategoryIcon = "project-data",
                    SettingTypeIcon = "list-type",
                    RevitDataType = "TEXT"
                },
                new MhSharedParameterDefinition
                {
                    Id = "design-option",
                    DisplayName = "Design Option",
                    RevitParamName = "MH_Design_Option",
                    Category = MhParameterCategory.ProjectData,
                    CategoryIcon = "project-data",
                    SettingTypeIcon = "text-type",
                    RevitDataType = "TEXT"
                },
                new MhSharedParameterDefinition
                {
                    Id = "preference",
                    DisplayName = "Preference",
                    RevitParamName = "MH_Preference",
                    Category = MhParameterCategory.CompanyData,
                    FieldSource = "DaldavelDecisionField",
                    CategoryIcon = "company-data",
                    SettingTypeIcon = "list-type",
                    RevitDataType = "TEXT"
                },
                new MhSharedParameterDefinition
                {
                    Id = "experience-note",
                    DisplayName = "Experience Note",
                    RevitParamName = "MH_Experience_Note",
                    Category = MhParameterCategory.CompanyData,
                    FieldSource = "DaldavelDecisionField",
                    CategoryIcon = "company-data",
                    SettingTypeIcon = "text-type",
                    RevitDataType = "TEXT"
                },
                new MhSharedParameterDefinition
                {
                    Id = "used-in-projects",
                    DisplayName = "Used in projects",
                    RevitParamName = "MH_Used_In_Projects",
                    Category = MhParameterCategory.SpecialCompanyData,
                    CategoryIcon = "special-company-data",
                    SettingTypeIcon = "list-type",
                    RevitDataType = "TEXT"
                },
                new MhSharedParameterDefinition
                {
                    Id = "company-spec",
                    DisplayName = "Company Spec",
                    RevitParamName = "MH_Company_Spec",
                    Category = MhParameterCategory.SpecialCompanyData,
                    CategoryIcon = "special-company-data",
                    SettingTypeIcon = "text-type",
                    RevitDataType = "TEXT"
                }
            };
        }

        private static bool IsParamInSharedFile(string revitParamName, string sharedParamsFilePath)
        {
            if (string.IsNullOrWhiteSpace(revitParamName))
                return false;

            // Only PARAM lines are searched, ignoring case. A missing, blank or unreadable file
            // counts as not containing the name, so the row shows New rather than an error.
            return SharedParametersFileHelper.ContainsParameterName(sharedParamsFilePath, revitParamName);
        }

        /// <summary>
        /// A parameter is active in the project when the open document binds a definition of that name; matching ignores case.
        /// </summary>
        private static bool IsParamActiveInProject(string revitParamName)
        {
            // With no document from RevitCollectorService, no parameter counts as active.
            Document doc = Startup.RevitCollectorService.GetDocument();
            if (string.IsNullOrWhiteSpace(revitParamName) || doc == null)
                return false;

            // Every binding is walked, but only definition names are compared, so a same-named
            // parameter from another file also matches. The loop stops at the first match.
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                if (string.Equals(iterator.Key?.Name, revitParamName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
