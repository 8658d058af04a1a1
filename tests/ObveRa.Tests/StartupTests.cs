using ObveRa.Common;
using Xunit;

namespace ObveRa.Tests;

public class StartupTests
{
    [Fact]
    public void ApiUrl_FollowsTheEnvironmentAndTheDevelopmentSettings()
    {
        using var backend = new TestBackend();
        Assert.Equal(backend.ApiUrl, ConfigurationManager.ApiUrl);
        Assert.Equal(backend.Url + "/login", ConfigurationManager.LoginWebsite);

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
        Startup.ProjectExtensibleStorage.RemoveVariableFromDocument("SelectedProjectId");
        Assert.Null(Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId"));
        Assert.Equal("m-1", Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("ModelId"));
    }
}
