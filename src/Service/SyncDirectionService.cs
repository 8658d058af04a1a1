using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Utils;

namespace ObveRa.Common.Service
{
    /// <summary>
    /// Per synced field, either the model's value goes to Daldavel ("ToDaldavel") or Daldavel's
    /// goes to the model ("ToRevit"); builds one schedule row's upload from that.
    /// </summary>
    public static class SyncDirectionService
    {
        public const string ToDaldavel = "ToDaldavel";
        public const string ToRevit = "ToRevit";

        /// <summary>The project's Sync.* directions, as ProjectSettingsService resolves them.</summary>
        public class SyncSettings
        {
            public string RevitDescription { get; set; }
            public string RevitCost { get; set; }
            public string RevitMaterialMark { get; set; }
            public string RevitTypeMark { get; set; }
            public string RevitTypeComment { get; set; }
            public string RevitMaterialComment { get; set; }
            public string RevitKeynote { get; set; }

            public static SyncSettings Read()
            {
                return new SyncSettings
                {
                    RevitDescription = ProjectSettingsService.GetValue("Sync.RevitDescription"),
                    RevitCost = ProjectSettingsService.GetValue("Sync.RevitCost"),
                    RevitMaterialMark = ProjectSettingsService.GetValue("Sync.RevitMaterialMark"),
                    RevitTypeMark = ProjectSettingsService.GetValue("Sync.RevitTypeMark"),
                    RevitTypeComment = ProjectSettingsService.GetValue("Sync.RevitTypeComment"),
                    RevitMaterialComment = ProjectSettingsService.GetValue("Sync.RevitMaterialComment"),
                    RevitKeynote = ProjectSettingsService.GetValue("Sync.RevitKeynote")
                };
            }
        }

        /// <summary>
        /// The row's Revit-sourced columns whose direction is ToDaldavel, each with the value the
        /// model gives now. With the keynote ToRevit, the MasterFormat item is first written into the
        /// keynote file and set as the keynote of the linked types and materials.
        /// </summary>
        public static List<ColumnData> BuildColumns(SyncSettings settings, List<ScheduleCustomColumn> columns, List<RevitElement> linkedElements,
            List<Element> linkedInstances, List<Material> materials, Product product, DTO.MasterFormatItem mfItem, string keynoteFilePath)
        {
            if (settings.RevitKeynote == ToRevit && mfItem != null)
                WriteMasterFormatKeynote(mfItem, linkedElements, materials, keynoteFilePath);

            Guid? rowId = Guid.TryParse(product?.scheduleRowId, out Guid parsedRowId) ? parsedRowId : null;
            var result = new List<ColumnData>();
            foreach (var column in columns ?? new List<ScheduleCustomColumn>())
            {
                if (column?.DataSource != "Revit" || !Guid.TryParse(column.Id, out Guid columnId))
                    continue;
                if (GetDirection(settings, column.Name) != ToDaldavel)
                    continue;

                string value = TagProcessing.GetRevitValue(column.Name, linkedElements, columns);
                // Empty only for a name that is none of TagProcessing.TagNames: the model has no value for it.
                if (value == string.Empty)
                    continue;

                result.Add(new ColumnData
                {
                    TypeName = column.fieldMetaData?.Type ?? "Text",
                    Value = value,
                    ScheduleCustomColumnId = columnId,
                    ScheduleRowId = rowId
                });
            }

            return result;
        }

        /// <summary>
        /// Revit columns without a direction setting (family and type, level, count, rooms, ...)
        /// only exist in the model and always go to Daldavel.
        /// </summary>
        private static string GetDirection(SyncSettings settings, string columnName)
        {
            switch (columnName)
            {
                case TagProcessing.TagNames.MaterialMark:
                    return settings.RevitMaterialMark;
                case TagProcessing.TagNames.MaterialKeynote:
                case TagProcessing.TagNames.RevitKeynoteTag:
                case TagProcessing.TagNames.RevitKeynoteText:
                    return settings.RevitKeynote;
                default:
                    return ToDaldavel;
            }
        }

        /// <summary>
        /// Writes division down to leaf into the keynote file, each line under its parent, then gives
        /// the deepest entry's number as keynote to the linked types and materials.
        /// </summary>
        private static void WriteMasterFormatKeynote(DTO.MasterFormatItem mfItem, List<RevitElement> linkedElements, List<Material> materials, string keynoteFilePath)
        {
            var entries = new[] { mfItem.Division, mfItem.Subdivision, mfItem.Group, mfItem.Subgroup, mfItem.Leaf }
                .Where(e => !string.IsNullOrWhiteSpace(e?.MasterFormatNumber))
                .ToList();
            if (entries.Count == 0)
                return;

            bool changed = false;
            string parentKey = null;
            foreach (var entry in entries)
            {
                changed |= TypeKeynoteUtils.UpsertKeynoteLineWithParent(keynoteFilePath, entry.MasterFormatNumber, entry.MasterFormatName, parentKey);
                parentKey = entry.MasterFormatNumber;
            }

            // SetKeynoteKey assigns a key only once the table shows its text, so the new lines are loaded first.
            if (changed)
                TypeKeynoteUtils.ReloadKeynotes(Startup.RevitCollectorService.GetDocument());

            var keynote = entries.Last();
            var targets = linkedElements.Where(e => e.ElementType == RevitElementType.Type).Select(e => e.ElementId)
                .Concat(materials.Select(m => m.Id));
            foreach (var elementId in targets)
                TypeKeynoteUtils.SetKeynoteKey(elementId, keynote.MasterFormatName, keynote.MasterFormatNumber, keynoteFilePath);
        }
    }
}
