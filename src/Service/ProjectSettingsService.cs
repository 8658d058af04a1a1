/*
 * Keeps a fixed set of per-project settings. A read tries the value held in the document's
 * extensible storage, then the app-level SettingsConfig value (copied into the document on first
 * read), then a built-in default. Every read and write first checks the key against the registered
 * list and throws ArgumentException for any other key.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExtensibleStorage;
using ObveRa.Common.Utils;

namespace ObveRa.Common.Service
{
    public static class ProjectSettingsService
    {
        public const string MhSharedParamsStateKey = "MhSharedParams.State";

        /// <summary>
        /// Only these keys pass EnsureProjectScopedKey, and matching is ordinal, so a key's case
        /// must match exactly.
        /// </summary>
        private static readonly HashSet<string> ProjectScopedKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "Sync.RevitDescription",
            "Sync.RevitCost",
            "Sync.RevitMaterialMark",
            "Sync.RevitTypeMark",
            "Sync.RevitTypeComment",
            "Sync.RevitMaterialComment",
            "Sync.RevitKeynote",
            MhSharedParamsStateKey
        };

        /// <summary>
        /// Last-resort values for GetValue. MhSharedParamsStateKey has no entry here, so an unset
        /// state reads as null.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Sync.RevitDescription"] = "ToDaldavel",
            ["Sync.RevitCost"] = "ToDaldavel",
            ["Sync.RevitMaterialMark"] = "ToDaldavel",
            ["Sync.RevitTypeMark"] = "ToDaldavel",
            ["Sync.RevitTypeComment"] = "ToDaldavel",
            ["Sync.RevitMaterialComment"] = "ToDaldavel",
            ["Sync.RevitKeynote"] = "ToRevit"
        };

        public static string GetValue(string key)
        {
            EnsureProjectScopedKey(key);

            string docValue = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument(key);
            // An empty stored value counts as unset and falls through to the app-level and default
            // values.
            if (!string.IsNullOrEmpty(docValue))
            {
                return docValue;
            }

            // First-time migration from app-level settings.
            string appValue = SettingsConfig.GetValue(key);
            if (!string.IsNullOrEmpty(appValue))
            {
                // Copying the app value into the document lets later reads stop at the document
                // step.
                SetValue(key, appValue);
                return appValue;
            }

            if (Defaults.TryGetValue(key, out string defaultValue))
            {
                return defaultValue;
            }

            return null;
        }

        public static string GetValueOrDefault(string key, string defaultValue)
        {
            string value = GetValue(key);
            // Empty strings are replaced as well as null, so a blank result yields defaultValue.
            return !string.IsNullOrEmpty(value) ? value : defaultValue;
        }

        public static void SetValue(string key, string value)
        {
            EnsureProjectScopedKey(key);
            // Null is stored as an empty string, which GetValue treats as unset.
            Startup.ProjectExtensibleStorage.SaveVariableToDocument(key, value ?? string.Empty);
        }

        private static void EnsureProjectScopedKey(string key)
        {
            if (!ProjectScopedKeys.Contains(key))
            {
                throw new ArgumentException($"Key '{key}' is not registered as a project-scoped setting.", nameof(key));
            }
        }
    }
}
