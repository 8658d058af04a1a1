/*
 * Checks the project link workflow against a test backend. Linking writes the model's id and name
 * to the server project and the project id to the model's storage, reopening the model restores
 * the selected project from that storage, and unlinking clears both the server record and the
 * model. Each step repeats the windows' non-WPF calls in the same order. The second test pins the
 * order in which the model name falls back.
 */
using Autodesk.Revit.DB;
using ObveRa.Common;
using ObveRa.Common.Repository;
using ObveRa.Common.Services.Revit;
using Xunit;

namespace ObveRa.Tests;

/// <summary>
/// Jobs 1 and 2 (Select Project): the windows and ApiService's link calls name WPF types, so each
/// sequence runs their non-WPF steps in the windows' order, on the repository ApiService wraps.
/// </summary>
public class SelectProjectTests
{
    /// <summary>
    /// This is the server project the link test updates, finds again and unlinks; all three steps
    /// use the same record.
    /// </summary>
    private const string Harbor = "10000000-0000-0000-0000-000000000001";

    [Fact]
    public async Task Link_IsFoundByTheCommandAfterReopening_AndUnlinkClearsBothSides()
    {
        var host = new AddinHost();
        using var backend = new TestBackend().SignedIn();
        var repository = new ApiRepository(new HttpClient());
        // One storage object serves both the writes and the later reads, so the reopen step sees
        // exactly what the link step saved.
        var storage = Startup.ProjectExtensibleStorage;

        // SelectProjectWindow.LinkSelectedProjectAsync
        string uniqueId = ConfigurationManager.GetModelGeneratedUniqueId();
        string modelName = RevitDocumentHelper.GetRevitModelName(Startup.RevitCollectorService.GetDocument());
        // The server side comes first. The model's link is written to storage and the session only
        // once the server has accepted the update.
        Assert.True(await repository.UpdateProjectAsync(Harbor, uniqueId, modelName));
        storage.SaveVariableToDocument("SelectedProjectId", Harbor);
        storage.SaveVariableToDocument("ModelId", uniqueId);
        ConfigurationManager.SelectedProjectId = Harbor;
        // Exactly one save must happen here so the link reaches the model file; the unlink save
        // later brings the count to two.
        Assert.True(RevitDocumentHelper.SaveOrSyncWithCentral());
        Assert.Equal(1, host.Document.SaveCount);

        // The model is opened again: Startup follows the stored project, and SelectProjectCommand finds it.
        ConfigurationManager.SelectedProjectId = null;
        // The session id was cleared just before, so this assertion proves the document-opened
        // handler read it back from project storage.
        host.Application.RaiseDocumentOpened(host.Document);
        Assert.Equal(Harbor, ConfigurationManager.SelectedProjectId);
        string storedId = storage.RetrieveVariableFromDocument("SelectedProjectId");
        var matched = (await repository.GetProjectsAsync()).First(p => p.projectId == storedId);
        // The server record must hold the model's unique identifier and the name the host reports,
        // Tower.
        Assert.Equal((ConfigurationManager.GetUniqueModelIdentifier(), "Tower"), (matched.revitId, matched.revitModelName));
        // The generated id must stay the same across calls, or the reopened model would no longer
        // match its server record.
        Assert.Equal(uniqueId, ConfigurationManager.GetModelGeneratedUniqueId());

        // ProjectSettingsWindow.Unlink_Click
        Assert.True(await repository.UnlinkProjectAsync(ConfigurationManager.SelectedProjectId));
        // The server unlink reads SelectedProjectId, so the session value may be cleared only
        // after that call.
        ConfigurationManager.SelectedProjectId = null;
        storage.RemoveVariableFromDocument("SelectedProjectId");
        Assert.True(RevitDocumentHelper.SaveOrSyncWithCentral());

        var unlinked = (await repository.GetProjectsAsync()).First(p => p.projectId == Harbor);
        Assert.Equal((null, null), (unlinked.revitId, unlinked.revitModelName));
        Assert.Null(storage.RetrieveVariableFromDocument("SelectedProjectId"));
        Assert.Equal(2, host.Document.SaveCount);
    }

    [Fact]
    public void GetRevitModelName_FallsBackFromProjectNameToTitleToFileName()
    {
        // The title and the file name without its extension differ, Tower and Tower File, so each
        // fallback step gives a distinct result.
        var document = new Document("Tower", "/models/Tower File.rvt");
        document.ProjectInformation.Name = " Harbor Tower ";
        Assert.Equal("Harbor Tower", RevitDocumentHelper.GetRevitModelName(document));

        // A project name of only spaces counts as empty, so the title is used instead.
        document.ProjectInformation.Name = " ";
        Assert.Equal("Tower", RevitDocumentHelper.GetRevitModelName(document));

        document.Title = "";
        Assert.Equal("Tower File", RevitDocumentHelper.GetRevitModelName(document));

        // With no project name, title or path left, the result is null rather than an empty
        // string.
        document.PathName = "";
        Assert.Null(RevitDocumentHelper.GetRevitModelName(document));
    }
}
