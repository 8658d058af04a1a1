/*
 * Revit ribbon commands that check the active document and then open the plugin's modal windows,
 * sharing state through static members of Startup and ConfigurationManager. All commands except
 * the environment toggle first reject family documents, stop when there is no internet connection,
 * and read the SelectedProjectId stored in the document's extensible storage. SelectProjectCommand
 * also fetches the project list from the API service. It picks a window by checking whether the
 * stored project exists and whether that project's revitId equals this model's identifier.
 * EnvironmentCommand switches between production and development, clears the session fields, asks
 * for a new login and runs the version check again. Errors in the project-gated commands show a
 * message, send an analytics event and return Failed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common;
using ObveRa.Common.Models;
using System.Linq;
using ObveRa.Common.Utils;
using System.Threading.Tasks;

namespace ObveRa.Common
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around this command, so any model
    /// change must start its own transaction.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class SelectProjectCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                AppLogger.Instance.AddInformation("Initialize Select Project");

                // Family documents are turned away with Succeeded rather than Failed, so Revit
                // shows no error dialog and the message window is the only feedback.
                if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
                {
                    MessageWindow.Show("This is a Family Document. Please try with a Revit Model Document.", false);
                    AppLogger.Instance.AddInformation("This is a Family Document. Please try with a Revit Model Document.");
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                // Without a connection the command ends with only a log entry and no window for
                // the user.
                if (!InternetConnection.Connected())
                {
                    AppLogger.Instance.AddInformation("Error, not internet conection");
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                // The project id is read from extensible storage, so it is saved in the model file
                // itself rather than in the user's session.
                string selectedProjectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");

                List<Project> projectsList = new List<Project>();

                try
                {
                    // Execute must return a Result synchronously, so the fetch runs on a
                    // thread-pool task and the Revit thread blocks on GetResult until it finishes;
                    // the awaited call never needs that blocked thread to resume.
                    projectsList = Task.Run(async () =>
                    {
                        try
                        {
                            return await Startup.ApiService.FetchProjectsAsync();
                        }
                        catch (Exception)
                        {
                            // Any fetch failure becomes an empty list here, so the outer catch
                            // only sees errors raised outside the fetch itself; both paths
                            // continue with an empty list.
                            return new List<Project>();
                        }
                    }).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    AppLogger.Instance.AddInformation("No projects were found " + ex.Message);
                    projectsList = new List<Project>();
                }

                // With no stored id the user chooses a project from scratch; null means no project
                // is preselected.
                if (string.IsNullOrEmpty(selectedProjectId))
                {
                    var selectProjectWindow = new SelectProjectWindow(projectsList, null);
                    selectProjectWindow.ShowDialog();
                }
                else
                {
                    // If the fetch failed, the list is empty, selectedProject is null, and the
                    // flow goes to the "assigned by another user" branch below.
                    Project selectedProject = projectsList.FirstOrDefault(p => p.projectId == selectedProjectId);

                    string modelId = ConfigurationManager.GetUniqueModelIdentifier();

                    if (selectedProject != null)
                    {
                        // A project matches only if its id equals the stored id and its revitId
                        // equals this model's identifier. Publishing the id in
                        // ConfigurationManager lets other windows read it for this session.
                        if (selectedProject != null && selectedProject.revitId == modelId)
                        {
                            AppLogger.Instance.AddInformation("Project Matched Name: " + selectedProject.projectName);
                            AppLogger.Instance.AddInformation("Project Matched Id: " + selectedProject.projectId);
                            ConfigurationManager.SelectedProjectId = selectedProject.projectId;

                            var projectSettingsWindow = new ProjectSettingsWindow(projectsList, selectedProject);
                            projectSettingsWindow.ShowDialog();
                        }
                        else
                        {
                            // The stored project exists but is bound to a different model
                            // identifier, so the stored id is removed before the picker opens. If
                            // the user then cancels, the other commands find no id and ask for a
                            // project first.
                            Startup.ProjectExtensibleStorage.RemoveVariableFromDocument("SelectedProjectId");

                            var selectProjectWindow = new SelectProjectWindow(projectsList, null);
                            selectProjectWindow.ShowDialog();
                        }
                    }
                    else
                    {
                        // This branch is reached whenever the stored id is missing from the
                        // fetched list, and that includes an empty list from a failed fetch.
                        AppLogger.Instance.AddInformation("This model has already been assigned to a project by another user");
                        // GetValueOrDefault turns a null dialog result into false, so closing the
                        // warning opens nothing. The stored id is left in place in that case.
                        bool result = WarningMessageWindow.Show("This model has already been assigned to a project by another user", "Do you want to re-assign it to another project?", "Re-assign", null).GetValueOrDefault();
                        if (result)
                        {
                            var selectProjectWindow = new SelectProjectWindow(projectsList, null);
                            selectProjectWindow.ShowDialog();
                        }
                    }
                }

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception exe)
            {
                // Catch any exceptions that may occur during method execution
                MessageWindow.Show("Select Project Failed. Error: " + exe.Message, true);
                // The analytics event carries only the exception message, not the stack trace.
                Analytics.Send("Select Project Failed", exe.Message);

                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// Manual transaction mode; this command checks only that a project id is stored and then opens
    /// the products window.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class MapMaterialsCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                AppLogger.Instance.AddInformation("Initialize MapMaterials");

                if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
                {
                    MessageWindow.Show("This is a Family Document please Try With a Revit Model Document", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                if (!InternetConnection.Connected())
                {
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                // Only the presence of a stored id is checked. Unlike SelectProjectCommand, it is
                // not compared with the fetched projects or the model identifier.
                string selectedProjectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");

                // Check if Proyect is null
                if (string.IsNullOrEmpty(selectedProjectId))
                {
                    MessageWindow.Show("Please Select a Project First", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                Analytics.Send("Open Schedule Window", "Open Form");

                var productsFrameWindow = new ProductsFrameWindow();
                productsFrameWindow.ShowDialog();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception exe)
            {
                // Catch any exceptions that may occur during method execution
                MessageWindow.Show("Map Materials Failed. Error: " + exe.Message, true);
                Analytics.Send("Map Materials Failed", exe.Message);

                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// Gated the same way as MapMaterialsCommand, but it opens the schedule window instead of the
    /// products window.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class MapRevitAssetsCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                AppLogger.Instance.AddInformation("Initialize MapMaterials");

                if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
                {
                    MessageWindow.Show("This is a Family Document please Try With a Revit Model Document", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                if (!InternetConnection.Connected())
                {
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                string selectedProjectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");

                // Check if Proyect is null
                if (string.IsNullOrEmpty(selectedProjectId))
                {
                    MessageWindow.Show("Please Select a Project First", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                // Sends the same event name and label as MapMaterialsCommand.
                Analytics.Send("Open Schedule Window", "Open Form");

                var scheduleFrameWindow = new ScheduleFrameWindow();
                scheduleFrameWindow.ShowDialog();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception exe)
            {
                // Catch any exceptions that may occur during method execution
                MessageWindow.Show("Map Materials Failed. Error: " + exe.Message, true);
                Analytics.Send("Map Materials Failed", exe.Message);

                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// Requires a stored project id, then opens the sync window modally.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class SyncCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                AppLogger.Instance.AddInformation("Initialize Sync");

                if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
                {
                    MessageWindow.Show("This is a Family Document please Try With a Revit Model Document", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                if (!InternetConnection.Connected())
                {
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                string selectedProjectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");

                // Check if Proyect is null
                if (string.IsNullOrEmpty(selectedProjectId))
                {
                    MessageWindow.Show("Please Select a Project First", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                Analytics.Send("Sync", "Sync selected");

                var syncWindow = new SyncWindow();
                syncWindow.ShowDialog();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception exe)
            {
                // Catch any exceptions that may occur during method execution
                MessageWindow.Show("Sync Failed. Error: " + exe.Message, true);
                Analytics.Send("Sync Failed", exe.Message);

                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// Requires a stored project id, then opens the sync configuration window.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class ConfigSyncCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                AppLogger.Instance.AddInformation("Initialize Config Sync");

                if (commandData.Application.ActiveUIDocument.Document.IsFamilyDocument)
                {
                    MessageWindow.Show("This is a Family Document please Try With a Revit Model Document", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                if (!InternetConnection.Connected())
                {
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                string selectedProjectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");

                // Check if Proyect is null
                if (string.IsNullOrEmpty(selectedProjectId))
                {
                    MessageWindow.Show("Please Select a Project First", false);
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                Analytics.Send("ConfigSync", "Config Sync selected");

                // The window is given null for its constructor argument.
                var configSyncWindow = new ConfigSyncWindow(null);
                configSyncWindow.ShowDialog();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception exe)
            {
                // Catch any exceptions that may occur during method execution
                MessageWindow.Show("Config Sync Failed. Error: " + exe.Message, true);
                Analytics.Send("ConfigSync Failed", exe.Message);

                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// Unlike the other commands, this one has no try/catch, no family-document check and no
    /// connection check, so exceptions go straight to Revit.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class EnvironmentCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The case-insensitive match means "Production" switches to development, while any
            // other value, including null or "staging", switches to production.
            if (string.Equals(ConfigurationManager.DaldavelEnvironment, "production", StringComparison.OrdinalIgnoreCase))
            {
                // LogoutUser has no await inside it, so its body finishes before the call returns
                // even though the returned task is not awaited.
                LogoutUser(commandData);
                ConfigurationManager.DaldavelEnvironment = "development";
                // The ribbon button label is set to the environment that is now active.
                Startup.pushButtonEnvironemnt.ItemText = "development";

            }
            else
            {
                LogoutUser(commandData);
                ConfigurationManager.DaldavelEnvironment = "production";
                Startup.pushButtonEnvironemnt.ItemText = "production";

            }

            // The cleared session is signed in again, in the newly chosen environment.
            Startup.RequestLogin();

            // The flag is cleared before validation runs again, so a hard-update demand raised
            // under the previous environment does not carry over.
            Startup.IsHardUpdateRequired = false;
            UpdateVersion.VersionValidate.Run();

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Clears the access token, the login flag and the in-memory selected project id, and
        /// always returns true; commandData is not used. The SelectedProjectId in the document's
        /// extensible storage is left untouched, so commands that read storage still find it.
        /// </summary>
        private async Task<bool> LogoutUser(ExternalCommandData commandData)
        {

            ConfigurationManager.access_token = null;
            ConfigurationManager.Login = false;

            // Clearing this means no project stays selected for the session after the environment
            // changes.
            ConfigurationManager.SelectedProjectId = null;

            return true;
        }
    }

}
