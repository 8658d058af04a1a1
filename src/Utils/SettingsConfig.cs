/*
 * Settings live in a standalone configuration file that is opened afresh on every call instead of
 * being cached. The static constructor fixes the path and creates the folder and file once.
 * GetValue and SetValue each take the shared lock, recreate the file if it has vanished, open it
 * through a file map, and read or update appSettings. Errors while opening, reading or saving
 * reach callers as InvalidOperationException naming the key.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;

namespace ObveRa.Common.Utils
{
    /// <summary>
    /// Reads and writes key/value pairs in an appSettings file named Daldavel.config under
    /// ConfigurationManager.Location, and creates the file with defaults when it is missing. Reads
    /// and writes are serialized on one lock.
    /// </summary>
    public static class SettingsConfig
    {
        /// <summary>
        /// Set only by the static constructor. Location and AddinEnvironment come from a
        /// ConfigurationManager other than System.Configuration's, which is why calls into the
        /// framework class below spell out its full namespace.
        /// </summary>
        private static string configDir;
        private static readonly string _configFile;
        private static readonly object _locker;

        static SettingsConfig()
        {
            configDir = ConfigurationManager.Location;
            _configFile = Path.Combine(configDir, "Daldavel.config");
            // The runtime runs a static constructor once under its own type-initialisation lock,
            // so the startup creation below does not need _locker.
            _locker = new object();

            // The folder must exist before the file is written, because XmlDocument.Save cannot
            // create a missing directory. CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            if (!File.Exists(_configFile))
            {
                CreateDefaultConfig();
            }
        }

        public static string GetValue(string key)
        {
            lock (_locker)
            {
                // The file is recreated here too in case it was deleted after startup; under the
                // lock, so it is never written beside another read or save.
                if (!File.Exists(_configFile))
                {
                    CreateDefaultConfig();
                }

                try
                {
                    var config = OpenConfig();
                    // A key that is absent from the file gives null rather than an exception.
                    return config.AppSettings.Settings[key]?.Value;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Error retrieving value for key '{key}'.", ex);
                }
            }
        }

        public static void SetValue(string key, string value)
        {
            lock (_locker)
            {
                if (!File.Exists(_configFile))
                {
                    CreateDefaultConfig();
                }

                try
                {
                    var config = OpenConfig();
                    var appSettings = config.AppSettings.Settings;

                    // New keys are added and existing ones are overwritten, which keeps a single
                    // entry per key holding the last value set.
                    if (appSettings[key] == null)
                    {
                        appSettings.Add(key, value);
                    }
                    else
                    {
                        appSettings[key].Value = value;
                    }

                    // Modified writes back only what changed. GetValue reopens the file on each
                    // call, so later reads see the new value without relying on the refresh that
                    // follows.
                    config.Save(ConfigurationSaveMode.Modified);
                    System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Error setting value for key '{key}'.", ex);
                }
            }
        }

        private static System.Configuration.Configuration OpenConfig()
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = _configFile };
            // With user level None, only the machine configuration and this mapped file are
            // merged; no per-user files take part.
            return System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        private static void CreateDefaultConfig()
        {
            // The ?? "" keeps an Environment entry in the file even when no environment is known.
            // Each Sync.* key holds a direction; only the keynote key starts out pointing toward
            // Revit.
            var defaultSettings = new Dictionary<string, string>
            {
                { "Environment", ConfigurationManager.AddinEnvironment ?? "" },
                { "APIDevBaseURL", "https://api-staging.example/api/v1/revit" },
                { "WebsiteDevBaseURL", "https://stage.portal.example" },
                { "Sync", "Daldavel" },
                { "Sync.RevitDescription", "ToDaldavel" },
                { "Sync.RevitCost", "ToDaldavel" },
                { "Sync.RevitMaterialMark", "ToDaldavel" },
                { "Sync.RevitTypeMark", "ToDaldavel" },
                { "Sync.RevitTypeComment", "ToDaldavel" },
                { "Sync.RevitMaterialComment", "ToDaldavel" },
                { "Sync.RevitKeynote", "ToRevit" },
            };

            var xmlDoc = new XmlDocument();

            var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDeclaration);

            var configNode = xmlDoc.CreateElement("configuration");
            xmlDoc.AppendChild(configNode);

            var appSettingsNode = xmlDoc.CreateElement("appSettings");
            configNode.AppendChild(appSettingsNode);

            foreach (var entry in defaultSettings)
            {
                var addElement = xmlDoc.CreateElement("add");
                addElement.SetAttribute("key", entry.Key);
                addElement.SetAttribute("value", entry.Value);
                appSettingsNode.AppendChild(addElement);
            }

            // Save overwrites the path. It is reached only when the file is absent, so existing
            // values are never reset.
            xmlDoc.Save(_configFile);
        }
    }
}
