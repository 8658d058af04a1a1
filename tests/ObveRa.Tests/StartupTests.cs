/*
 * Checks what the add-in sets up for a session. This covers the API and login addresses chosen
 * from the environment and the development settings, and variables kept in the model's project
 * storage. It also covers the ribbon buttons with their availability classes, the product and row
 * ids stored per element, and the settings file with its defaults. Settings live in static state
 * and a shared file, so each test writes the values it depends on.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common;
using ObveRa.Common.Plugin;
using ObveRa.Common.Utils;
using Xunit;

namespace ObveRa.Tests;

public class StartupTests
{
    [Fact]
    public void ApiUrl_FollowsTheEnvironmentAndTheDevelopmentSettings()
    {
        using var backend = new TestBackend();
        // In development, the API address is the APIDevBaseURL value the backend wrote, and the
        // login page is the website base plus /login.
        Assert.Equal(backend.ApiUrl, ConfigurationManager.ApiUrl);
        Assert.Equal(backend.Url + "/login", ConfigurationManager.LoginWebsite);

        // Production ignores the development settings; the test only requires an HTTPS address
        // that differs from the local one.
        ConfigurationManager.DaldavelEnvironment = "production";
        Assert.NotEqual(backend.ApiUrl, ConfigurationManager.ApiUrl);
        Assert.StartsWith("https://", ConfigurationManager.ApiUrl);
    }

    [Fact]
    public void ProjectStorage_SavesReadsAndRemovesVariablesInTheModel()
    {
        var host = new AddinHost();
        Startup.ProjectExtensibleStorage.SaveVariableToDocument("SelectedProjectId", "p-1");
        Startup.ProjectExtensibleStorage.SaveVariableToDocument("ModelId", "m-1");

        Assert.Equal("p-1", Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId"));
        // Removing one variable leaves the other variables in the same model untouched.
        Startup.ProjectExtensibleStorage.RemoveVariableFromDocument("SelectedProjectId");
        Assert.Null(Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId"));
        Assert.Equal("m-1", Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("ModelId"));
    }

    [Fact]
    public void OnStartup_BuildsOneButtonPerCommandWithItsAvailability()
    {
        var host = new AddinHost();

        Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, host.StartResult);
        // There must be exactly one panel. The dictionary is keyed by command class, so a command
        // added twice would throw.
        var buttons = host.Application.Panels.Single().GetItems().Cast<PushButton>()
            .ToDictionary(b => b.ClassName, b => b.AvailabilityClassName);
        // Four commands share the MapMaterials gate, project selection has its own gate, and the
        // environment button stays open unless a hard update blocks it.
        Assert.Equal(new Dictionary<string, string>
        {
            [typeof(SelectProjectCommand).FullName] = typeof(SelectProjectAvailable).FullName,
            [typeof(MapMaterialsCommand).FullName] = typeof(MapMaterialsAvailable).FullName,
            [typeof(MapRevitAssetsCommand).FullName] = typeof(MapMaterialsAvailable).FullName,
            [typeof(SyncCommand).FullName] = typeof(MapMaterialsAvailable).FullName,
            [typeof(ConfigSyncCommand).FullName] = typeof(MapMaterialsAvailable).FullName,
            [typeof(EnvironmentCommand).FullName] = typeof(AlwaysAvailableUnlessBlocked).FullName,
        }, buttons);
        // The environment button is labelled with the environment in use at startup.
        Assert.Equal(ConfigurationManager.DaldavelEnvironment, Startup.pushButtonEnvironemnt.ItemText);
    }

    [Fact]
    public void ElementStorage_KeepsProductAndRowPerElementAndFindsTypesByProduct()
    {
        var host = new AddinHost();
        var storage = Startup.ElementExtensibleStorage;

        storage.SaveProductIdToElement(host.WallType.Id, "product-1");
        storage.SaveRowIdToElement(host.WallType.Id, "row-1");
        // The same product id is also saved on a material, so the lookup below can be checked to
        // skip it.
        storage.SaveProductIdToElement(host.Concrete.Id, "product-1");
        storage.SaveProductIdToElement(host.DoorType.Id, "product-2");

        Assert.Equal("product-1", storage.RetrieveProductIdFromElement(host.WallType.Id));
        Assert.Equal("row-1", storage.RetrieveRowIdFromElement(host.WallType.Id));
        // Element types only: the material holding the same product is not among them.
        Assert.Equal(new[] { host.WallType.Id }, storage.ValidateElementTypesWithSchemaByValue("product-1").Select(e => e.Id));

        // Removing the product id leaves the row id in place, and the type no longer matches
        // product-1.
        storage.RemoveProductIdFromElement(host.WallType.Id);
        Assert.Null(storage.RetrieveProductIdFromElement(host.WallType.Id));
        Assert.Equal("row-1", storage.RetrieveRowIdFromElement(host.WallType.Id));
        Assert.Empty(storage.ValidateElementTypesWithSchemaByValue("product-1"));
    }

    [Fact]
    public void SettingsConfig_CreatesDefaultsAndUpsertsKeys()
    {
        string file = Path.Combine(ConfigurationManager.Location, "Daldavel.config");
        // Deleting the file forces the next read to recreate it with its defaults;
        // Sync.RevitKeynote defaults to ToRevit.
        File.Delete(file);

        Assert.Equal("ToRevit", SettingsConfig.GetValue("Sync.RevitKeynote"));
        Assert.True(File.Exists(file));
        SettingsConfig.SetValue("NewKey", "one");
        // Setting an existing key replaces its value instead of adding a second entry.
        SettingsConfig.SetValue("NewKey", "two");
        Assert.Equal("two", SettingsConfig.GetValue("NewKey"));
        // A missing key reads as null rather than throwing.
        Assert.Null(SettingsConfig.GetValue("Missing"));
    }
}
