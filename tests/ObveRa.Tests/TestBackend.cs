using System.Net;
using System.Runtime.CompilerServices;
using System.Web;
using Microsoft.AspNetCore.Builder;
using ObveRa.Common;
using ObveRa.Common.Utils;

namespace ObveRa.Tests;

/// <summary>
/// Starts the backend stand-in on a free loopback port, points the add-in's development
/// settings (Daldavel.config) at it and selects the development environment.
/// </summary>
public sealed class TestBackend : IDisposable
{
    private readonly WebApplication app;
    public string Url { get; }
    public string ApiUrl => Url + BackendApp.ApiBase;

    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
    {
        // The add-in's settings folder (ConfigurationManager.Location) lives under the
        // user's config folder; the tests get their own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "obvera-tests-" + Environment.ProcessId));
    }

    public TestBackend()
    {
        app = BackendApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        Url = app.Urls.First();
        SettingsConfig.SetValue("Environment", "development");
        SettingsConfig.SetValue("APIDevBaseURL", ApiUrl);
        SettingsConfig.SetValue("WebsiteDevBaseURL", Url);
        SettingsConfig.SetValue("ClickUpBaseURL", Url + "/clickup/api/v2");
        ConfigurationManager.DaldavelEnvironment = "development";
    }

    /// <summary>Signs in on the stand-in's page and returns the token it hands back.</summary>
    public string SignIn(string email = "tester@example.com", int? expiresInSeconds = null)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var form = new Dictionary<string, string> { ["email"] = email };
        if (expiresInSeconds != null) form["expiresInSeconds"] = expiresInSeconds.ToString();
        var response = client.PostAsync(Url + "/login", new FormUrlEncodedContent(form)).GetAwaiter().GetResult();
        if (response.StatusCode != HttpStatusCode.Redirect) throw new InvalidOperationException("Sign-in refused: " + response.StatusCode);
        return HttpUtility.ParseQueryString(new Uri(new Uri(Url), response.Headers.Location).Query)["token"];
    }

    /// <summary>Signs in and makes the token the add-in's session token.</summary>
    public TestBackend SignedIn()
    {
        ConfigurationManager.access_token = SignIn();
        return this;
    }

    public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
}
