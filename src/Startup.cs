using System;
using System.Net.Http;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common.ExternalEvents;
using ObveRa.Common.Jobs;
using ObveRa.Common.Plugin;
using ObveRa.Common.Repository;
using ObveRa.Common.Service;
using ObveRa.Common.UpdateVersion;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    /// <summary>
    /// The add-in's entry point: creates the services the commands use, builds the ribbon,
    /// restores the signed-in session and checks the add-in version.
    /// </summary>
    public class Startup : IExternalApplication
    {
        public const string TabName = "Daldavel";

        public static ProjectExtensibleStorage ProjectExtensibleStorage { get; private set; }
        public static ElementExtensibleStorage ElementExtensibleStorage { get; private set; }
        public static IApiService ApiService { get; private set; }
        public static RevitCollectorService RevitCollectorService { get; private set; }
        public static DaldavelService DaldavelService { get; private set; }
        public static PushButton pushButtonEnvironemnt { get; private set; }
        public static bool IsHardUpdateRequired { get; set; }
        public static string RevitVersion { get; private set; }
        /// <summary>An installer downloaded with "Update on Exit", run when Revit closes.</summary>
        public static string InstallerRoute { get; set; }

        private static ExternalEvent loginEvent;

        public Result OnStartup(UIControlledApplication application)
        {
            UIApplication uiApplication = application.GetUIApplication();
            RevitVersion = application.ControlledApplication.VersionNumber;
            string environment = SettingsConfig.GetValue("Environment");
            if (!string.IsNullOrEmpty(environment))
                ConfigurationManager.DaldavelEnvironment = environment;

            ApiService = new ApiService(new ApiRepository(new HttpClient()));
            ProjectExtensibleStorage = new ProjectExtensibleStorage(uiApplication);
            ElementExtensibleStorage = new ElementExtensibleStorage(uiApplication);
            RevitCollectorService = new RevitCollectorService(uiApplication);
            DaldavelService = new DaldavelService();

            CreateRibbon(application);
            application.ControlledApplication.DocumentOpened += (sender, args) => FollowSelectedProject();
            application.ViewActivated += (sender, args) => FollowSelectedProject();

            try
            {
                loginEvent = ExternalEvent.Create(new LoginEvent());
                if (RegistryService.IsTokenActive())
                {
                    ConfigurationManager.access_token = RegistryService.LoadToken();
                    ConfigurationManager.UserEmail = RegistryService.LoadUserEmail(ConfigurationManager.access_token);
                    ConfigurationManager.Login = true;
                }
                else
                {
                    loginEvent.Raise();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Restore session");
            }

            try
            {
                _ = VersionValidate.Run();
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Version check");
            }
            return Result.Succeeded;
        }

        /// <summary>Opens the sign-in window (through Revit's external event).</summary>
        public static void RequestLogin()
        {
            loginEvent?.Raise();
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            if (!string.IsNullOrEmpty(InstallerRoute))
                RunLocalFile.Action(InstallerRoute);
            return Result.Succeeded;
        }

        private static void CreateRibbon(UIControlledApplication application)
        {
            application.CreateRibbonTab(TabName);
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "ObveRa");
            AddButton(panel, typeof(SelectProjectCommand), "Select\nProject", typeof(SelectProjectAvailable));
            AddButton(panel, typeof(MapMaterialsCommand), "Map\nMaterials", typeof(MapMaterialsAvailable));
            AddButton(panel, typeof(MapRevitAssetsCommand), "Map Revit\nAssets", typeof(MapMaterialsAvailable));
            AddButton(panel, typeof(SyncCommand), "Sync", typeof(MapMaterialsAvailable));
            AddButton(panel, typeof(ConfigSyncCommand), "Config\nSync", typeof(MapMaterialsAvailable));
            pushButtonEnvironemnt = AddButton(panel, typeof(EnvironmentCommand), ConfigurationManager.DaldavelEnvironment, typeof(AlwaysAvailableUnlessBlocked));
        }

        private static PushButton AddButton(RibbonPanel panel, Type command, string text, Type availability)
        {
            var data = new PushButtonData(command.Name, text, Assembly.GetExecutingAssembly().Location, command.FullName)
            {
                AvailabilityClassName = availability.FullName
            };
            return (PushButton)panel.AddItem(data);
        }

        /// <summary>Keeps the in-memory project id equal to the one stored in the active model.</summary>
        private static void FollowSelectedProject()
        {
            try
            {
                ConfigurationManager.SelectedProjectId = ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");
            }
            catch (Exception ex)
            {
                ConfigurationManager.SelectedProjectId = null;
                AppLogger.Instance.AddEx(ex, "Read selected project");
            }
        }
    }
}
