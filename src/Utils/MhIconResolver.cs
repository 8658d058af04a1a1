/*
 * Maps short icon keys to path markup and turns that markup into WPF Geometry objects.
 * ResolvePathGeometry looks up a trimmed key in a static, case-insensitive table and, when the key
 * is absent, returns the input unchanged, so callers can pass either a key or raw markup.
 * ResolveGeometry builds on it: it resolves first, then parses the result with Geometry.Parse, and
 * returns null instead of throwing for blank or unparseable input. Nothing changes the table after
 * it is built, so the two methods need no call order and share no other state.
 */
using System;
using System.Collections.Generic;

namespace ObveRa.Common.Utils
{
    /// <summary>
    /// Resolves Materialize icon keys to WPF geometry markup.
    /// </summary>
    public static class MhIconResolver
    {
        /// <summary>
        /// The table compares keys with OrdinalIgnoreCase, so "Revit", "REVIT" and "revit" all find
        /// the same entry. Each value is path markup in the form that Geometry.Parse reads.
        /// </summary>
        private static readonly Dictionary<string, string> PathGeometryByKey =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["project-data"] = "M515.1 413.7h-34.9V192.4c0-7.2-2.9-14.1-8-19.2c-5.1-5.1-12-8-19.2-8H324.8V68.1c0-4.9-1.3-9.7-3.9-14  c-2.5-4.2-6.2-7.7-10.5-10c-4.3-2.3-9.2-3.4-14.1-3.2c-4.9 0.2-9.7 1.8-13.8 4.5L127.2 149.1c-3.7 2.5-6.8 5.8-8.9 9.8  c-2.1 3.9-3.2 8.4-3.2 12.8v242H80.2c-3.1 0-6.1 1.2-8.2 3.4c-2.2 2.2-3.4 5.1-3.4 8.2c0 3.1 1.2 6.1 3.4 8.2  c2.2 2.2 5.1 3.4 8.2 3.4h434.9c3.1 0 6.1-1.2 8.2-3.4c2.2-2.2 3.4-5.1 3.4-8.2c0-3.1-1.2-6.1-3.4-8.2  C521.1 414.9 518.2 413.7 515.1 413.7z M453 188.5c1 0 2 0.4 2.7 1.1c0.7 0.7 1.1 1.7 1.1 2.7v221.3h-132V188.5H453z M138.4 171.7  c0-0.6 0.2-1.3 0.5-1.8c0.3-0.6 0.7-1 1.3-1.4L295.5 64.9c0.6-0.4 1.3-0.6 2-0.6s1.4 0.1 2 0.5c0.6 0.3 1.1 0.8 1.5 1.4  c0.4 0.6 0.6 1.3 0.6 2v345.6H138.4V171.7z M262.7 223.4v31.1c0 3.1-1.2 6.1-3.4 8.2c-2.2 2.2-5.1 3.4-8.2 3.4s-6.1-1.2-8.2-3.4  s-3.4-5.1-3.4-8.2v-31.1c0-3.1 1.2-6.1 3.4-8.2c2.2-2.2 5.1-3.4 8.2-3.4s6.1 1.2 8.2 3.4C261.5 217.4 262.7 220.3 262.7 223.4z   M200.6 223.4v31.1c0 3.1-1.2 6.1-3.4 8.2s-5.1 3.4-8.2 3.4s-6.1-1.2-8.2-3.4s-3.4-5.1-3.4-8.2v-31.1c0-3.1 1.2-6.1 3.4-8.2  c2.2-2.2 5.1-3.4 8.2-3.4s6.1 1.2 8.2 3.4C199.3 217.4 200.6 220.3 200.6 223.4z M200.6 332.2v31.1c0 3.1-1.2 6.1-3.4 8.2  c-2.2 2.2-5.1 3.4-8.2 3.4s-6.1-1.2-8.2-3.4c-2.2-2.2-3.4-5.1-3.4-8.2v-31.1c0-3.1 1.2-6.1 3.4-8.2c2.2-2.2 5.1-3.4 8.2-3.4  s6.1 1.2 8.2 3.4C199.3 326.1 200.6 329.1 200.6 332.2z M262.7 332.2v31.1c0 3.1-1.2 6.1-3.4 8.2c-2.2 2.2-5.1 3.4-8.2 3.4  s-6.1-1.2-8.2-3.4c-2.2-2.2-3.4-5.1-3.4-8.2v-31.1c0-3.1 1.2-6.1 3.4-8.2c2.2-2.2 5.1-3.4 8.2-3.4s6.1 1.2 8.2 3.4  C261.5 326.1 262.7 329.1 262.7 332.2z",
                ["company-data"] = "M12,2 A10,10 0 1,1 12,22 A10,10 0 1,1 12,2",
                ["special-company-data"] = "m828.72 1146.7v1306.4c0 290.53 426.67 518.33 971.28 518.33s969.88-226.83 971.28-516.93v-1307.8c0-295.59-417.67-518.07-971.28-518.07s-971.28 222.89-971.28 518.07zm1762.6 652.64v0.70312c0 86.344-95.766 177.47-256.36 243.42-147.94 61.172-338.06 94.641-534.93 94.641s-387-33.469-535.36-94.641c-160.59-65.812-255.94-156.94-255.94-243.42v-345.23c173.11 129.23 457.6 210.23 791.28 210.23 333.68 0 618.19-81 791.28-210.23zm-791.28 992.12c-466.16 0-791.28-178.59-791.28-338.34v-347.06c52.172 38.812 115.17 73.828 187.59 103.64 169.17 69.891 383.76 108.42 603.72 108.42 219.96 0 434.52-38.531 603.43-108.42 72.703-29.812 135.42-64.828 187.88-103.64v347.06c0 160.17-325.12 338.34-791.28 338.34zm791.28-1644.8c0 159.89-325.12 338.06-791.28 338.06s-791.28-178.170-791.28-338.06 325.12-338.06 791.28-338.06 791.28 178.17 791.28 338.06z".Replace("178.170", "178.17"),
                ["product-data"] = "M264.6 136.3l-22.9 61.9l-79-155.3c-5.1-9.4-12.9-15.8-23.4-15.8c-10.7 0-19.4 6-23.6 15.5L26 281.3h77  l67.6-179.2L254.8 264c4.6 9.5 14.3 17.3 25.8 17.3c12.5 0 21.6-7.4 26.8-19.9l47.6-125L264.6 136.3z",
                ["list-type"] = "M0,2 L12,2 M0,7 L12,7 M0,12 L12,12",
                ["text-type"] = "M0,2 L12,2 M0,7 L12,7 M0,12 L8,12",
                ["revit"] = "M0 0v1231h1231V0H0z M1007.2 1042.5c-53.5 19.8-107.4 21.7-161.5 3.4c-32.1-10.9-55.9-33-75.9-59.6   c-14.1-18.7-25-39.3-35.2-60.3c-31.3-64.7-62.9-129.3-95.5-193.4c-3.3-6.5-7-8.8-14.5-8.7c-27 0.6-54 0.2-81 0.2   c-5 2.9-3 7.7-3 11.8c-0.1 96.6-0.1 193.2-0.1 289.8c0 13 0 13.1-12.8 13.1c-65.3 0-130.7-0.1-196 0.2c-7.7 0-9.3-2.4-9.3-9.6   c0.2-284.2 0.1-568.4 0.2-852.6c0-11.6 0.9-12.5 12.5-12.5c110.7 0 221.3 0 332 0c3.6 0 7.4-0.5 10.7 1.8l-0.1 0   c12.7 2.5 25.8 0.4 38.5 3.2c3.1 0.7 6.5-0.7 9.6 0.9c25.4 2.1 49.8 8.4 73.9 16.2c34.9 11.3 67.1 27.6 95.4 51.2   c43.1 36 69.1 82 74.4 137.9c4.2 44.1 4.5 88.5-0.4 132.6c-4.5 40.7-22.4 75.6-50 105.7c-21.4 23.3-46.6 41.7-73.8 57.5   c-1.4 0.8-2.9 1.7-4.4 2.4c-8.8 4.7-7.3 4.5-3.4 11.9c31.5 59.4 63 118.9 94.5 178.3c4.6 8.6 10.4 16.2 17.2 23.2   c11.2 11.7 25.1 17.1 40.8 18.9c5.6 0.6 11.2 1.7 16.9 1.8c5.2 0.1 6.7 2.4 6.7 7.3c-0.2 21.6-0.1 43.3-0.1 64.9   c0 17.7-0.2 35.3 0.1 53C1013.8 1038.1 1012.1 1040.7 1007.2 1042.5z M739.5 366.1c-15-25.3-37.5-40.1-66-45.7c-15-3-30.4-4-45.7-4c-20 0-40 0.3-59.9 0.4c-6.7 0-13.3 0.1-20-0.1   c-4.3-0.1-6.1 1.8-5.9 5.9c0.1 2 0 4 0 6c0 39.9 0 79.9 0 119.8c0 0 0 0 0.1 0c0 41.3 0 82.6 0 123.8c0 8.2 0.1 8.2 8.3 8.2   c17.6-0.1 35.3 0.3 52.9 0.7c28 0.6 56-0.2 83-8.8c35.5-11.3 60.9-43.3 63.8-80.3c2.5-32 1-63.9-1-95.8   C748.5 385.5 745 375.4 739.5 366.1z"
          };

        /// <summary>
        /// Resolves an icon key or raw path string to a path geometry string.
        /// </summary>
        /// <param name="iconValue">Icon key (e.g. "list-type") or geometry string.</param>
        /// <returns>Path geometry string, or null if unresolved.</returns>
        public static string ResolvePathGeometry(string iconValue)
        {
            // Null, empty and whitespace-only input all stop here, so neither Trim nor the lookup
            // below ever receives null.
            if (string.IsNullOrWhiteSpace(iconValue))
            {
                // Null means there is nothing to draw, and ResolveGeometry passes it on as a null
                // Geometry.
                return null;
            }

            // Only the lookup key is trimmed. A value that is not a key comes back exactly as
            // passed, untrimmed, so raw markup passes through. For example, " LIST-TYPE " matches
            // "list-type", while "M0,0 L1,1" is not a key and is returned as it was given.
            return PathGeometryByKey.TryGetValue(iconValue.Trim(), out string geometry)
                ? geometry
                : iconValue;
        }

        /// <summary>
        /// Resolves an icon key or geometry string to a WPF Geometry object.
        /// </summary>
        /// <param name="iconValue">Icon key (e.g. "list-type") or geometry string.</param>
        /// <returns>Parsed Geometry object, or null if unresolved/invalid.</returns>
        public static System.Windows.Media.Geometry ResolveGeometry(string iconValue)
        {
            // Keys and raw markup take the same route through ResolvePathGeometry, so this method
            // accepts either form.
            string pathGeometry = ResolvePathGeometry(iconValue);
            // This is true only for blank input. Otherwise ResolvePathGeometry returns either a
            // non-empty table value or the non-blank input itself.
            if (string.IsNullOrWhiteSpace(pathGeometry)) return null;

            // A value that is neither a key nor valid markup still reaches the parser as plain
            // text, so the failure has to be caught here.
            try
            {
                // Geometry.Parse reads the markup into a Geometry. Text that does not follow the
                // path syntax, such as an unknown key like "unknown-icon", makes it throw.
                return System.Windows.Media.Geometry.Parse(pathGeometry);
            }
            catch
            {
                // The bare catch swallows every exception, not just format errors. Callers
                // therefore get null for any parse failure and must handle a missing icon
                // themselves.
                return null;
            }
        }
    }
}
