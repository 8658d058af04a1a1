// PLACEHOLDER (issue 7): compile-level shape only.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObveRa.Common.Models;

namespace ObveRa.Common.Service
{
    public static class SyncDirectionService
    {
        public class SyncSettings
        {
            public static SyncSettings Read() => throw new NotImplementedException();
        }

        public static List<ColumnData> BuildColumns(SyncSettings settings, List<ScheduleCustomColumn> columns, List<RevitElement> linkedElements,
            List<Element> linkedInstances, List<Material> materials, Product product, DTO.MasterFormatItem mfItem, string keynoteFilePath)
            => throw new NotImplementedException();
    }
}
