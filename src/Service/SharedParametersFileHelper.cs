using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ObveRa.Common.Models;
using ObveRa.Common.Utils;

namespace ObveRa.Common.Service
{
    /// <summary>
    /// Reads and writes the .txt Revit shared-parameter file format.
    /// Parameters are grouped under the "Daldavel Parameters" group.
    /// </summary>
    internal static class SharedParametersFileHelper
    {
        private const string DaldavelGroupName = "Daldavel Parameters";
        private const char FieldSeparator = '\t';

        private static readonly string[] NewFileTemplate =
        {
            "# This is a Revit shared parameter file.",
            "# Do not edit manually.",
            "*META\tVERSION\tMINVERSION",
            "META\t2\t1",
            "*GROUP\tID\tNAME",
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE"
        };

        public static bool TryEnsureParameters(
            string filePath,
            IEnumerable<MhSharedParameterDefinition> definitions,
            IEnumerable<string> enabledParameterIds,
            out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = "Invalid File: Please select a Shared Parameters file location.";
                return false;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(filePath.Trim());
            }
            catch (Exception ex)
            {
                errorMessage = "Invalid File: " + ex.Message;
                return false;
            }

            var enabledSet = new HashSet<string>(enabledParameterIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var pending = (definitions ?? Enumerable.Empty<MhSharedParameterDefinition>())
                .Where(d => d != null && enabledSet.Contains(d.Id))
                .ToList();
            if (!pending.Any())
                return true;

            try
            {
                string directory = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                List<string> lines = File.Exists(fullPath)
                    ? File.ReadAllLines(fullPath).ToList()
                    : NewFileTemplate.ToList();

                EnsureParamHeader(lines);
                var existingNames = GetExistingParameterNames(lines);
                int groupId = EnsureGroup(lines, DaldavelGroupName);

                int added = 0;
                foreach (var def in pending)
                {
                    if (string.IsNullOrWhiteSpace(def.RevitParamName))
                        continue;

                    added += TryAddParameter(lines, existingNames, groupId, def, def.RevitParamName, def.Id);

                    string materialParamName = SharedParametersSyncService.ToMaterialRevitParamName(def.RevitParamName);
                    added += TryAddParameter(lines, existingNames, groupId, def, materialParamName,
                        def.Id + ":material");
                }

                File.WriteAllLines(fullPath, lines, Encoding.UTF8);

                if (added > 0)
                {
                    AppLogger.Instance.AddInformation($"Added {added} shared parameter(s) to {fullPath}");
                }

                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Failed to update shared parameters file: " + fullPath);
                errorMessage = "Failed to update shared parameters file: " + ex.Message;
                return false;
            }
        }

        public static bool ContainsParameterName(string filePath, string revitParamName)
        {
            if (string.IsNullOrWhiteSpace(revitParamName) ||
                string.IsNullOrWhiteSpace(filePath) ||
                !File.Exists(filePath))
                return false;

            try
            {
                var lines = File.ReadAllLines(filePath);
                return GetExistingParameterNames(lines).Contains(revitParamName);
            }
            catch
            {
                return false;
            }
        }

        private static HashSet<string> GetExistingParameterNames(IEnumerable<string> lines)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var line in lines ?? Enumerable.Empty<string>())
            {
                if (!line.StartsWith("PARAM" + FieldSeparator, StringComparison.Ordinal))
                    continue;

                var parts = line.Split(FieldSeparator);
                if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]))
                    result.Add(parts[2].Trim());
            }

            return result;
        }

        private static void EnsureParamHeader(List<string> lines)
        {
            bool hasHeader = lines.Any(line =>
                line.StartsWith("*PARAM" + FieldSeparator, StringComparison.Ordinal));

            if (hasHeader)
                return;

            lines.Add("*PARAM" + FieldSeparator +
                      "GUID" + FieldSeparator +
                      "NAME" + FieldSeparator +
                      "DATATYPE" + FieldSeparator +
                      "DATACATEGORY" + FieldSeparator +
                      "GROUP" + FieldSeparator +
                      "VISIBLE" + FieldSeparator +
                      "DESCRIPTION" + FieldSeparator +
                      "USERMODIFIABLE" + FieldSeparator +
                      "HIDEWHENNOVALUE");
        }

        private static int EnsureGroup(List<string> lines, string groupName)
        {
            int maxGroupId = 0;
            int? existingId = null;
            int groupHeaderIndex = -1;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];

                if (line.StartsWith("*GROUP" + FieldSeparator, StringComparison.Ordinal))
                    groupHeaderIndex = i;

                if (!line.StartsWith("GROUP" + FieldSeparator, StringComparison.Ordinal))
                    continue;

                var parts = line.Split(FieldSeparator);
                if (parts.Length < 3)
                    continue;

                if (!int.TryParse(parts[1], out int id))
                    continue;

                maxGroupId = Math.Max(maxGroupId, id);

                if (string.Equals(parts[2].Trim(), groupName, StringComparison.Ordinal))
                    existingId = id;
            }

            if (existingId.HasValue)
                return existingId.Value;

            int newId = maxGroupId + 1;
            string newLine = $"GROUP{FieldSeparator}{newId}{FieldSeparator}{groupName}";

            if (groupHeaderIndex >= 0)
                lines.Insert(groupHeaderIndex + 1, newLine);
            else
            {
                lines.Add("*GROUP" + FieldSeparator + "ID" + FieldSeparator + "NAME");
                lines.Add(newLine);
            }

            return newId;
        }

        private static int TryAddParameter(
            List<string> lines,
            HashSet<string> existingNames,
            int groupId,
            MhSharedParameterDefinition definition,
            string paramName,
            string guidSeed)
        {
            if (string.IsNullOrWhiteSpace(paramName) || existingNames.Contains(paramName))
                return 0;

            lines.Add(BuildParamLine(definition, groupId, paramName, guidSeed));
            existingNames.Add(paramName);
            return 1;
        }

        private static string BuildParamLine(
            MhSharedParameterDefinition definition,
            int groupId,
            string paramName,
            string guidSeed)
        {
            string guid = CreateStableGuid(guidSeed).ToString();
            string dataType = string.IsNullOrWhiteSpace(definition.RevitDataType)
                ? "TEXT"
                : definition.RevitDataType.Trim().ToUpperInvariant();
            string description = definition.DisplayName ?? string.Empty;

            return string.Join(FieldSeparator.ToString(),
                "PARAM",
                guid,
                paramName,
                dataType,
                string.Empty,
                groupId.ToString(),
                "1",
                description,
                "1",
                "0");
        }

        private static Guid CreateStableGuid(string seed)
        {
            // Stable per parameter ID so re-adding after a failed Reload does not mint a new GUID.
            byte[] hash;
            using (var md5 = MD5.Create())
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes("daldavel-mh-shared-param:" + seed));

            var bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x30);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);

            return new Guid(bytes);
        }
    }
}
