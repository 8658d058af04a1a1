/*
 * Covers the session: storing a sign-in token, the ribbon availability gates, the environment
 * switch, the version check, naming the downloaded installer, and filing an error report. Most
 * tests build a fresh host, and those that talk to the server start a test backend whose settings
 * point the add-in at a local address. State shared through ConfigurationManager and Startup is
 * set at the start of each test; the hard-update flag is reset in a finally block so it cannot
 * block later tests.
 */
using System.Net.Http.Headers;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common;
using ObveRa.Common.ExternalEvents;
using ObveRa.Common.Forms.Controllers;
using ObveRa.Common.Plugin;
using ObveRa.Common.UpdateVersion;
using ObveRa.Common.Utils;
using Xunit;

namespace ObveRa.Tests;

/// <summary>Sign-in, the ribbon gates, the environment switch and version check, the error report.</summary>
public class SessionTests
{
    [Fact]
    public async Task SignIn_StoresTheHandedBackTokenWithItsEmail()
    {
        var host = new AddinHost();
        using var backend = new TestBackend();
        // The token is cleared first, so the assertions show that StoreSession set it rather than
        // an earlier test.
        ConfigurationManager.access_token = null;

        string token = backend.SignIn("ana@example.com");
        // Only the token string is passed, so the email asserted below has to be read out of the
        // token itself.
        Assert.True(LoginEvent.StoreSession(token));

        Assert.Equal(token, ConfigurationManager.access_token);
        Assert.Equal("ana@example.com", ConfigurationManager.UserEmail);
        Assert.True(ConfigurationManager.Login);
        // The expiry read from the token must fall between one hour and one day from now.
        Assert.InRange(TokenUtils.GetExpirationTime(token), DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddDays(1));
        // The stored token must then be accepted by the backend, shown by a non-empty project
        // list.
        Assert.NotEmpty(await new ObveRa.Common.Repository.ApiRepository(new HttpClient()).GetProjectsAsync());

        // A malformed token is refused and leaves the earlier session token untouched.
        Assert.False(LoginEvent.StoreSession("not-a-token"));
        Assert.Equal(token, ConfigurationManager.access_token);
    }

    [Fact]
    public void Gates_FollowTheHardUpdateAndTheModelsLinkedProject()
    {
        var host = new AddinHost();
        ConfigurationManager.SelectedProjectId = null;
        // With no selected project, the model-dependent gate stays closed; null is passed as the
        // category set.
        Assert.False(new MapMaterialsAvailable().IsCommandAvailable(host.UiApplication, null));

        // A model opened again carries its link: activating its view brings it into the session.
        Startup.ProjectExtensibleStorage.SaveVariableToDocument("SelectedProjectId", "p-1");
        // Activating a view must copy the project id saved in the model's storage into the
        // session, which opens the gate.
        host.Application.RaiseViewActivated(host.Document);
        Assert.Equal("p-1", ConfigurationManager.SelectedProjectId);
        Assert.True(new MapMaterialsAvailable().IsCommandAvailable(host.UiApplication, null));
        Assert.True(new AlwaysAvailableUnlessBlocked().IsCommandAvailable(host.UiApplication, null));

        // The hard-update flag overrides every gate, including the environment gate that is
        // otherwise always open.
        Startup.IsHardUpdateRequired = true;
        try
        {
            Assert.False(new MapMaterialsAvailable().IsCommandAvailable(host.UiApplication, null));
            Assert.False(new SelectProjectAvailable().IsCommandAvailable(host.UiApplication, null));
            Assert.False(new AlwaysAvailableUnlessBlocked().IsCommandAvailable(host.UiApplication, null));
        }
        finally
        {
            Startup.IsHardUpdateRequired = false;
        }
    }

    [Fact]
    public void EnvironmentSwitch_MovesTheApiAndClearsTheSession()
    {
        var host = new AddinHost();
        using var backend = new TestBackend();
        ConfigurationManager.access_token = "token";
        ConfigurationManager.SelectedProjectId = "p-1";
        string message = null;

        try
        {
            // The command's later steps open windows and throw on this machine, so the test
            // catches that exception and checks only the state set before it.
            new EnvironmentCommand().Execute(new ExternalCommandData(host.UiApplication), ref message, new ElementSet());
        }
        catch (FileNotFoundException)
        {
            // It ends by opening the sign-in window and running the version check: both name WPF types, which this machine lacks.
        }

        // These values are in place even though the command threw, so the switch, the new API
        // address and the cleared session all come before the WPF steps.
        Assert.Equal("production", ConfigurationManager.DaldavelEnvironment);
        // The environment button's text follows the selected environment.
        Assert.Equal("production", Startup.pushButtonEnvironemnt.ItemText);
        Assert.NotEqual(backend.ApiUrl, ConfigurationManager.ApiUrl);
        Assert.Null(ConfigurationManager.access_token);
        Assert.Null(ConfigurationManager.SelectedProjectId);
    }

    [Fact]
    public async Task VersionCheck_IsNullWhenTheBackendIsDown()
    {
        var host = new AddinHost();
        // Starting and stopping a backend at once leaves the settings pointing at a local address
        // where nothing listens, so the check must return null instead of throwing.
        new TestBackend().Dispose();

        Assert.Null(await Startup.ApiService.CheckAddinVersionAsync(ConfigurationManager.AddinVersion, "2025", ConfigurationManager.AddinEnvironment));
    }

    [Fact]
    public async Task Download_NamesTheInstallerFromTheServerOrTheDefault()
    {
        using var backend = new TestBackend();
        // The trailing slash marks a folder, and the expected paths are formed by plain
        // concatenation.
        string folder = Directory.CreateTempSubdirectory().FullName + "/";
        // The resolver is private and static, so it is reached by reflection and called with the
        // response and a destination.
        var resolve = typeof(DownloadFile).GetMethod("ResolveDestinationPath", BindingFlags.NonPublic | BindingFlags.Static);
        using var client = new HttpClient();

        using var served = await client.GetAsync(backend.Url + "/downloads/ObveRaSetup.exe");
        // When the served response names its file, that name is appended to the folder.
        Assert.Equal(folder + "ObveRaSetup.exe", resolve.Invoke(null, new object[] { served, folder }));

        served.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
        // A Content-Disposition of just "attachment" carries no file name, so the configured
        // installer name is used.
        Assert.Equal(folder + ConfigurationManager.InstallerName, resolve.Invoke(null, new object[] { served, folder }));
        // A destination that does not end in a slash is returned unchanged as the full file path.
        Assert.Equal(folder + "setup.exe", resolve.Invoke(null, new object[] { served, folder + "setup.exe" }));
    }

    [Fact]
    public async Task ErrorReport_CreatesATaskCarryingTheReport()
    {
        using var backend = new TestBackend();
        // The list id and token are read from the settings file; the read-back below sends the
        // same token as the Authorization header.
        SettingsConfig.SetValue("ClickUpListId", "addin-errors");
        SettingsConfig.SetValue("ClickUpToken", "pk_test");

        Assert.True(await ClickUpFormSender.CreateClickUpTask("ana@example.com", "Sync failed", "Clicked Sync", "NullReferenceException"));

        using var client = new HttpClient();
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "pk_test");
        // The created task is read back from the backend to prove that the summary and every part
        // of the report were sent.
        string tasks = await client.GetStringAsync(backend.Url + "/clickup/api/v2/list/addin-errors/task");
        Assert.Contains("\"name\":\"Sync failed\"", tasks);
        foreach (string part in new[] { "ana@example.com", "Clicked Sync", "NullReferenceException" })
            Assert.Contains(part, tasks);

        SettingsConfig.SetValue("ClickUpToken", "");
        // With an empty token, no task is created and the call returns false.
        Assert.False(await ClickUpFormSender.CreateClickUpTask("ana@example.com", "Sync failed", "Clicked Sync", "error"));
    }
}
