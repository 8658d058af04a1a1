using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    /// <summary>
    /// The add-in's session state and settings. The API and website hosts follow
    /// DaldavelEnvironment: development reads them from Daldavel.config, production uses the
    /// production hosts.
    /// </summary>
    public static class ConfigurationManager
    {
        private const string ProductionApiUrl = "https://api.vendor-portal.example/api/v1/revit";
        private const string ProductionWebsite = "https://vendor-portal.example";

        public static string DaldavelEnvironment { get; set; } = "production";
        public static string access_token { get; set; }
        public static bool Login { get; set; }
        public static string UserEmail { get; set; }
        public static string SelectedProjectId { get; set; }
        public static bool SelectedProjectProFeaturesEnabled { get; set; }

        /// <summary>The environment this build of the add-in was made for; sent with the version check.</summary>
        public static string AddinEnvironment => "production";
        public static string AddinVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        public static string VersionEnvironment => IsDevelopment ? $"v{AddinVersion} ({DaldavelEnvironment})" : $"v{AddinVersion}";
        public static string InstallerName => "ObveRaSetup.exe";
        public static string ReleaseNotion => DaldavelWebsite + "/release-notes";
        public static string access_token_github => SettingsConfig.GetValue("GithubToken");

        public static string ApiUrl => IsDevelopment ? SettingsConfig.GetValue("APIDevBaseURL")?.TrimEnd('/') : ProductionApiUrl;
        public static string DaldavelWebsite => IsDevelopment ? SettingsConfig.GetValue("WebsiteDevBaseURL")?.TrimEnd('/') : ProductionWebsite;
        public static string LoginWebsite => DaldavelWebsite + "/login";

        /// <summary>The add-in's settings folder, where Daldavel.config, the log and the keynote copies live.</summary>
        public static string Location => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Daldavel", "ObveRa");

        // Identity data every element type and material carries.
        public static BuiltInParameter ProductName => BuiltInParameter.ALL_MODEL_MODEL;
        public static BuiltInParameter Manufacturer => BuiltInParameter.ALL_MODEL_MANUFACTURER;
        public static BuiltInParameter Url => BuiltInParameter.ALL_MODEL_URL;

        private static bool IsDevelopment => string.Equals(DaldavelEnvironment, "development", StringComparison.OrdinalIgnoreCase);

        /// <summary>The id stored in the active model when it was linked, or null.</summary>
        public static string GetUniqueModelIdentifier() => Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("ModelId");

        /// <summary>The model's stored id, or a new one for a model that has none; null when no model is open.</summary>
        public static string GetModelGeneratedUniqueId()
        {
            try
            {
                return GetUniqueModelIdentifier() ?? Guid.NewGuid().ToString();
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Model id");
                return null;
            }
        }
    }
}
