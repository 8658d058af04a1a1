using System;
using System.Collections.Generic;
using System.Linq;
using ObveRa.Common.Models;
using ObveRa.Common.ModelServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ObveRa.Common.Utils
{
    /// <summary>
    /// Static helpers that turn catalogue-linked RevitElement records into model data. Every method
    /// reads the document through Startup.RevitCollectorService, so a document must be open when
    /// they are called.
    /// </summary>
    public static class LinkedElements
    {
        /// <summary>
        /// Gets a list of RevitElements that are linked in a BOM component,
        /// these are names of elements that are included in an assembly/family
        /// </summary>
        /// <param name="prod"></param>
        /// <returns></returns>
        public static List<RevitElement> GetLinkedElements(Product? prod)
        {

            // Copies the entries into a new list, so callers can add or remove entries without
            // changing prod.RevitElements.
            var _return = new List<RevitElement>();
            // No product, no linked elements.
            if (prod == null)
                return _return;
            //keep revit elements
            for (int i = 0; i < prod.RevitElements.Count; i++)
            {
                _return.Add(prod.RevitElements[i]);
            }

            return _return;
        }

        /// <summary>
        /// Gets all actual instances in the Revit model
        /// that correspond to the type RevitElements of a given list
        /// </summary>
        /// <param name="revitElements">The list of also linked RevitElements</param>
        /// <returns>A list of corresponding Revit instances</returns>
        public static List<Element> GetLinkedInstances(List<RevitElement> revitElements)
        {
            var result = new List<Element>();
            foreach (var revitElement in revitElements)
            {
                // Only entries of type Type are expanded to their instances. Other
                // RevitElementType entries add nothing, and a type listed twice adds its instances
                // twice.
                if (revitElement.ElementType == RevitElementType.Type)
                {
                    var collectedElements = Startup.RevitCollectorService.GetInstancesOfElementType(revitElement.ElementId);
                    result.AddRange(collectedElements);
                }
            }
            return result;
        }

        /// <summary>
        /// 2025/06/24
        /// getter for levels
        /// </summary>
        /// <param name="elements"></param>
        /// <returns></returns>
        public static List<Level> GetLevels(List<Element> elements)
        {
            var levels = new List<Level>();

            foreach (var element in elements)
            {
                ElementId levelId = null;

                // LevelId takes precedence. The schedule level parameter is read only when the
                // element has no LevelId, which Revit reports as InvalidElementId.
                if (element.LevelId != null && element.LevelId != ElementId.InvalidElementId)
                {
                    levelId = element.LevelId;
                }
                else
                {
                    // Try to get the "Schedule Level" parameter if LevelId is not available
                    var levelParam = element.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                    if (levelParam != null)
                    {
                        levelId = levelParam.AsElementId();
                    }
                }

                // Elements with no level report InvalidElementId, which is filtered out here
                // rather than looked up.
                if (levelId != null && levelId != ElementId.InvalidElementId)
                {
                    var level = Startup.RevitCollectorService.GetDocument().GetElement(levelId) as Level;
                    // Levels are de-duplicated by name, not by id, so two levels with the same
                    // name collapse to the first one met. The result keeps the order of the input
                    // elements.
                    if (level != null && !levels.Any(e => e.Name == level.Name))
                        levels.Add(level);
                }
            }
            return levels;
        }

        /// <summary>
        /// 2025/07/01
        /// Gets dimension bound for elements
        /// </summary>
        /// <param name="elements"></param>
        /// <returns></returns>
        public static List<Boundatum> GetDimensionBound(List<RevitElement> elements)
        {
            // Elements whose dimension string is empty are dropped, so the result can be shorter
            // than the input. Identical strings from different elements are all kept.
            var result = new List<Boundatum>();
            foreach (var e in elements)
            {
                var dim = GetDimensionString(e);
                if (!string.IsNullOrEmpty(dim))
                    result.Add(new Boundatum { Name = dim });
            }
            return result;
        }

        /// <summary>
        /// 2025/06/26
        /// Returns dimension as "WxDxH"
        /// </summary>
        /// <param name="elm"></param>
        /// <returns></returns>
        public static string GetDimensionString(RevitElement elm)
        {
            // Only doors and windows get sizes. Any other category leaves all three values at 0
            // and returns an empty string.
            double width = 0, height = 0, depth = 0;
            var doc = Startup.RevitCollectorService.GetDocument();
            var categoryId = elm.CategoryId.IntegerValue;
            if (categoryId == (int)BuiltInCategory.OST_Doors || categoryId == (int)BuiltInCategory.OST_Windows)
            {
                var typeId = elm.ElementId;
                if (typeId == null || typeId == ElementId.InvalidElementId)
                    return string.Empty;
                var famSymbol = doc.GetElement(typeId) as FamilySymbol;
                if (famSymbol != null)
                {
                    // The door parameter wins, then the window parameter, then a parameter named
                    // "Width", which yields 0 when missing.
                    width = (famSymbol.get_Parameter(BuiltInParameter.DOOR_WIDTH)?.AsDouble()) ?? famSymbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble() ?? TryGetParam(famSymbol, "Width");
                    height = (famSymbol.get_Parameter(BuiltInParameter.DOOR_HEIGHT)?.AsDouble()) ?? famSymbol.get_Parameter(BuiltInParameter.WINDOW_HEIGHT)?.AsDouble() ?? TryGetParam(famSymbol, "Height");
                    depth = TryGetParam(famSymbol, "Depth");
                    // Depth falls back to Thickness and then to 1 foot, so a door or window symbol
                    // that resolves always gets a depth of at least 12".
                    if (depth == 0)
                        depth = TryGetParam(famSymbol, "Thickness");
                    if (depth == 0)
                        depth = 1; // Default for profiles with no depth
                }
            }

            // Revit stores lengths internally in feet, and multiplying by 12 gives inches.
            // Example: width 3.0, depth 0.5 and height 6.8 feet give "36"x6"x81.6"".
            double widthInches = width * 12.0;
            double depthInches = depth * 12.0;
            double heightInches = height * 12.0;

            // For a resolved door or window the depth is never 0 here. An empty result therefore
            // comes only from other categories, an invalid type id, or a type that is not a
            // FamilySymbol.
            if (widthInches == 0 && depthInches == 0 && heightInches == 0)
                return string.Empty;

            // Values are rounded to two decimals and ordered width, depth, height.
            return $"{Math.Round(widthInches, 2)}\"x{Math.Round(depthInches, 2)}\"x{Math.Round(heightInches, 2)}\"";
        }

        /// <summary>
        /// 2025/06/26
        /// Returns the double value of a named parameter, or 0 if missing or not a double.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="paramName"></param>
        /// <returns></returns>
        private static double TryGetParam(FamilySymbol symbol, string paramName)
        {
            // The lookup matches by parameter name. Text or integer parameters with the same name
            // return 0 instead of being read as a double.
            var param = symbol.LookupParameter(paramName);
            if (param == null || param.StorageType != StorageType.Double)
                return 0;

            return param.AsDouble();
        }

        /// <summary>
        /// Count of elements not cateegoried as Roof, Floor or Wall
        /// </summary>
        /// <param name="elements"></param>
        /// <returns></returns>
        public static int CountNonRoofFloorWallElements(List<Element> elements)
        {
            int count = 0;
            foreach (var element in elements)
            {
                // Null elements and elements without a category are skipped and not counted.
                if (element?.Category == null)
                    continue;
                // User-defined categories never match a BuiltInCategory value, so they are always
                // counted.
                var catId = (BuiltInCategory)element.Category.Id.IntegerValue;
                if (catId != BuiltInCategory.OST_Roofs &&
                    catId != BuiltInCategory.OST_Floors &&
                    catId != BuiltInCategory.OST_Walls)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 2025/07/01
        /// gets rooms (or areas)
        /// </summary>
        /// <param name="elements"></param>
        /// <returns></returns>
        public static List<Room> GetRooms(List<Element> elements)
        {
            var doc = Startup.RevitCollectorService.GetDocument();
            var rooms = new List<Room>();
            var seenRoomIds = new HashSet<ElementId>();

            foreach (var element in elements)
            {
                Room room = null;

                // Doors/Windows
                if (element is FamilyInstance famInst)
                {
                    // If Room is found and not yet seen, it is used and the element is done.
                    // Otherwise FromRoom and ToRoom are both tried, so one door or window can add
                    // two rooms.
                    room = famInst.Room; // Preferred

                    if (room != null && seenRoomIds.Add(room.Id))
                    {
                        rooms.Add(room);
                        continue;
                    }

                    // Try FromRoom and ToRoom for Doors/Windows
                    room = famInst.FromRoom;
                    if (room != null && seenRoomIds.Add(room.Id))
                        rooms.Add(room);

                    room = famInst.ToRoom;
                    if (room != null && seenRoomIds.Add(room.Id))
                        rooms.Add(room);
                }
                else
                {
                    // Try to use point of element
                    if (element.Location is LocationPoint locPoint)
                    {
                        var point = locPoint.Point;
                        room = GetRoomAtPoint(doc, point);
                        if (room != null && seenRoomIds.Add(room.Id))
                            rooms.Add(room);
                    }
                }
            }
            return rooms;
        }

        private static Room GetRoomAtPoint(Document doc, XYZ point)
        {
            // Every spatial element is scanned on each call, so the cost grows with elements times
            // rooms. The first room containing the point wins.
            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(SpatialElement))
                .WhereElementIsNotElementType();

            foreach (var elem in collector)
            {
                var room = elem as Room;
                // Areas and spaces are also SpatialElements, but they fail the Room cast and are
                // ignored.
                if (room != null && room.IsPointInRoom(point))
                    return room;
            }
            return null;
        }

        /// <summary>
        /// 2025/07/01
        /// Gets revitmaterials
        /// </summary>
        /// <param name="revitElements"></param>
        /// <returns></returns>
        public static List<Material> GetMaterials(List<RevitElement> revitElements)
        {
            var matList = new List<Material>();
            // Only RevitMaterial entries are used. Ids that no longer resolve to a Material are
            // skipped.
            var revitMats = revitElements.OfType<RevitMaterial>().ToList();
            var document = Startup.RevitCollectorService.GetDocument();
            foreach (var revitMat in revitMats)
            {
                var material = document.GetElement(revitMat.ElementId) as Material;
                if (material != null)
                    matList.Add(material);
            }
            return matList;
        }

        /// <summary>
        /// 2025/07/01
        /// Gets surface area of material
        /// </summary>
        /// <param name="materials"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public static double GetMaterialsSurface(List<Material> materials, List<Element> elements)
        {
            var total = 0d;
            // Material areas are summed over every instance the collector returns, not over the
            // elements argument.
            var instances = Startup.RevitCollectorService.GetInstances();
            var materialIds = materials.Select(x => x.Id).ToList();

            foreach (var instance in instances)
            {
                // Passing false reads non-paint material ids, so painted areas are not part of
                // this sum.
                var elemMatIds = instance.GetMaterialIds(false);
                foreach (var materialId in materialIds)
                {
                    if (elemMatIds.Contains(materialId))
                    {
                        double area = instance.GetMaterialArea(materialId, false);
                        total += area;
                    }
                }
            }

            // Fallback to geometry surface area, only when no material area was found, so a
            // surface is not counted twice.
            if (total > 0)
                return total;

            foreach (var element in elements)
            {
                var param = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED); // Surface Area
                if (param != null && param.HasValue && param.StorageType == StorageType.Double)
                {
                    total += param.AsDouble();
                }
            }

            // The total is in Revit internal units, square feet.
            return total;
        }
    }
}
