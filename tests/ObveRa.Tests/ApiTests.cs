/*
 * Exercises ApiRepository and Startup.ApiService over real HTTP against a TestBackend that each
 * test opens in a using block, so it is disposed when the test ends. SignedIn() leaves a token in
 * ConfigurationManager.access_token. Tests that call Startup.ApiService first build an AddinHost.
 * Product responses are read as raw JSON through a recording handler, because turning them into
 * Product objects stops on a missing WPF assembly.
 */
using System.Net;
using ObveRa.Common;
using ObveRa.Common.DTO;
using ObveRa.Common.Forms;
using ObveRa.Common.Models;
using ObveRa.Common.Repository;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObveRa.Tests;

/// <summary>The API layer against the backend stand-in, joined as Startup joins it.</summary>
public class ApiTests
{
    private const string Harbor = "10000000-0000-0000-0000-000000000001";
    private const string OakRow = "a0000000-0000-0000-0000-000000000001";

    [Fact]
    public async Task Projects_AreListedForASignedInTokenAndRefusedWithoutOne()
    {
        using var backend = new TestBackend().SignedIn();
        var repository = new ApiRepository(new HttpClient());

        var projects = await repository.GetProjectsAsync();
        var harbor = Assert.Single(projects, p => p.projectId == Harbor);
        Assert.Equal("Harbor Tower", harbor.projectName);
        Assert.True(harbor.CanLinkToRevit);
        Assert.Contains("AECO_Revit_Keynotes", harbor.proFeatures);
        Assert.False(projects.Single(p => p.projectName == "Riverside Library").CanLinkToRevit);

        // A token string the backend never issued gets a 401 answer, which surfaces as an
        // HttpRequestException with StatusCode set.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => repository.GetProjectsAsync("not.a-token.issued"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task CategoriesAndScheduleColumns_OfAProject()
    {
        using var backend = new TestBackend().SignedIn();
        var repository = new ApiRepository(new HttpClient());

        var categories = await repository.GetCategoriesAsync(Harbor);
        // Assert.Equal on sequences compares in order, so the backend's category order is part of
        // what is checked.
        Assert.Equal(new[] { "Flooring", "Wall Finishes", "Doors" }, categories.Select(c => c.CategoryName));

        var columns = await repository.GetCustomScheduleColumnsAsync(Harbor);
        // Nine columns whose Order values run from 1 to 9 without gaps, in the order they are
        // returned.
        Assert.Equal(Enumerable.Range(1, 9), columns.Select(c => c.Order));
        var finish = columns.Single(c => c.Name == "Finish");
        Assert.Equal(("Daldavel", false, "f0000000-0000-0000-0000-000000000001"), (finish.DataSource, finish.IsCustomField, finish.fieldMetaData.daldavelFeatureColumnId));
        Assert.StartsWith(backend.Url, columns.Single(c => c.Name == "Preference").companyLogoUrl);
    }

    [Fact]
    public async Task ScheduleProducts_AreFilteredByCategoryAndCarryOnlyTheRequestedColumns()
    {
        using var backend = new TestBackend().SignedIn();
        var columns = await new ApiRepository(new HttpClient()).GetCustomScheduleColumnsAsync(Harbor);
        // The id lists as ScheduleProductRefreshService builds them, here from two of the columns.
        var (custom, daldavel, special) = CustomProperties.GetCustomDaldavelAndSpecialColumns(
            columns.Where(c => c.Name is "Approval Status" or "Finish").ToList());

        // Filtered by one category id with no product-name filter; the two names asserted below
        // are the products in that category.
        var products = await FetchProducts(new List<string> { "20000000-0000-0000-0000-000000000001" }, null, custom, daldavel, special);

        Assert.Equal(new[] { "Oak Plank Flooring", "Porcelain Floor Tile 24x24" }, products.Select(p => (string)p["productName"]));
        // Each product carries exactly one custom column (Approval Status), one feature column
        // (Finish) and no special column, because those were the only ids sent.
        Assert.All(products, p => Assert.Equal(("Approval Status", "Finish", 0),
            (Assert.Single(Columns(p, "customColumns")).Title, Assert.Single(Columns(p, "daldavelColumns")).Title, Columns(p, "specialColumns").Count)));
        var finish = Columns(products[0], "daldavelColumns")[0].Data;
        // A Bounded column's Value is its options joined with a comma and a space, so two items
        // give "Matte, Satin".
        Assert.Equal(("Bounded", "Matte, Satin", 2), (finish.TypeName, finish.Value, finish.BoundedData.Count));
    }

    [Fact]
    public async Task ScheduleRows_AreStoredAndReadBackThroughScheduleProducts()
    {
        using var backend = new TestBackend().SignedIn();
        var note = Guid.Parse("c0000000-0000-0000-0000-000000000121");
        var fireRating = Guid.Parse("c0000000-0000-0000-0000-000000000112");
        // A single row update for the Oak row: a text value under the note column and a metric
        // value under the fire-rating column.
        var rows = new RowListDTO
        {
            Rows = new List<ScheduleRow>
            {
                new ScheduleRow
                {
                    scheduleRowId = OakRow,
                    columns = new List<ColumnData>
                    {
                        new ColumnData { TypeName = "Text", Value = "Level 1: 12 m²", ScheduleCustomColumnId = note },
                        new ColumnData { TypeName = "Metric", Value = "45", ScheduleCustomColumnId = fireRating },
                    },
                },
            },
        };

        Assert.True(await new ApiRepository(new HttpClient()).UpdateScheduleRowsAsync(Harbor, rows));

        // This time the products are filtered by name, requesting the note column and the feature
        // column f…0002; the 45 written under fireRating is read back through that feature column.
        var oak = Assert.Single(await FetchProducts(null, new List<string> { "Oak Plank Flooring" },
            new List<string> { note.ToString() }, new List<string> { "f0000000-0000-0000-0000-000000000002" }, null));
        Assert.Equal("Level 1: 12 m²", Assert.Single(Columns(oak, "customColumns")).Data.Value);
        var stored = Assert.Single(Columns(oak, "daldavelColumns")).Data;
        // The stored text "45" also comes back parsed as a single MetricData entry of 45.0.
        Assert.Equal(("45", 45.0), (stored.Value, Assert.Single(stored.MetricData).Value));
    }

    /// <summary>
    /// Runs ApiRepository.GetProductsAsync for Harbor Tower and returns the products the backend answered, as JSON:
    /// Product holds an ImageSource (WPF), so its reading of them can't run here.
    /// </summary>
    private static async Task<List<JToken>> FetchProducts(List<string> categoryIds, List<string> productNames,
        List<string> customColumnIds, List<string> daldavelFeatureColumnIds, List<string> specialColumnIds)
    {
        // Recording handler: the repository's HttpClient sends through it, so the last response
        // body is kept even when the call fails afterwards.
        var last = new LastResponse();
        try
        {
            // This call fails with FileNotFoundException once it turns the response into Product
            // objects. The body is already in last.Body by then, so the exception is swallowed.
            await new ApiRepository(new HttpClient(last)).GetProductsAsync(Harbor, categoryIds, productNames, customColumnIds, daldavelFeatureColumnIds, specialColumnIds);
        }
        catch (FileNotFoundException) { }
        // If no response was received, Body is null and this line throws instead of returning an
        // empty list.
        return last.Body["products"].ToList();
    }

    /// <summary>
    /// With metadata handling set to Ignore, $-prefixed properties in the backend's JSON are not
    /// treated as Json.NET metadata.
    /// </summary>
    private static List<ProductCustomColumn> Columns(JToken product, string key) => product[key].ToObject<List<ProductCustomColumn>>(
        JsonSerializer.Create(new JsonSerializerSettings { MetadataPropertyHandling = MetadataPropertyHandling.Ignore }));

    private sealed class LastResponse : DelegatingHandler
    {
        public LastResponse() : base(new HttpClientHandler()) { }
        public JToken Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // ReadAsStringAsync buffers the content, so the caller can still read the same body
            // from the returned response. Each request overwrites Body, and a body that is not
            // JSON makes Parse throw.
            Body = JToken.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return response;
        }
    }

    [Fact]
    public async Task MasterFormatTree_IsBuiltForTheRowsAndListsTheUnclassifiedOne()
    {
        // The host runs Startup.OnStartup before Startup.ApiService is used here; the variable
        // itself is never read.
        var host = new AddinHost();
        using var backend = new TestBackend().SignedIn();
        const string placeholderRow = "a0000000-0000-0000-0000-000000000004";

        var response = await Startup.ApiService.FetchMasterFormatTreeAsync(Harbor, new List<string> { OakRow, placeholderRow });

        // Only the Oak row is classified, so the tree has one division, 09, with one child section
        // on the way to the item's leaf 09 64 29.13.
        var division = Assert.Single(response.Tree);
        Assert.Equal("09", division.MasterFormatNumber);
        Assert.Equal(new[] { OakRow }, division.ScheduleRowIds);
        Assert.Equal("09 60 00", Assert.Single(division.Children).MasterFormatNumber);
        var item = Assert.Single(response.Items);
        Assert.Equal((OakRow, "09 64 29.13"), (item.ScheduleRowId, item.Leaf.MasterFormatNumber));
        Assert.Equal(new[] { placeholderRow }, response.UnclassifiedScheduleRowIds);
    }

    [Fact]
    public async Task VersionCheck_AnswersEachStatusWithoutAToken()
    {
        var host = new AddinHost();
        using var backend = new TestBackend();
        // Clears any token left by an earlier test, so each status below is answered without one.
        ConfigurationManager.access_token = null;
        using var client = new HttpClient();

        // The add-in's own version must be answered "ok"; each older sample version must be
        // answered with the status paired with it.
        foreach (var (version, status) in new[] { (ConfigurationManager.AddinVersion, "ok"), ("0.9.5", "soft_update"), ("0.9.0", "deprecated"), ("0.7.2", "hard_update") })
        {
            var response = await Startup.ApiService.CheckAddinVersionAsync(version, "2025", ConfigurationManager.AddinEnvironment);
            Assert.Equal(status, response.Status);
            if (status != "ok")
                Assert.True((await client.GetAsync(response.DownloadUrl)).IsSuccessStatusCode);
        }
    }

    [Fact]
    public async Task SignOut_RevokesTheToken()
    {
        var host = new AddinHost();
        using var backend = new TestBackend().SignedIn();
        // Read before Logout, because Logout clears the stored token.
        string token = ConfigurationManager.access_token;

        Assert.True(await Startup.ApiService.Logout(token));

        Assert.Null(ConfigurationManager.access_token);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new ApiRepository(new HttpClient()).GetProjectsAsync(token));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task CheckIfTokenIsExpired_ReadsTheExpiryOrProbesAnUnreadableToken()
    {
        using var backend = new TestBackend();
        var repository = new ApiRepository(new HttpClient());

        // A token signed to expire 60 seconds in the past reads as expired and a fresh one as
        // valid. A string that cannot be read as a token is treated as expired.
        Assert.True(await repository.CheckIfTokenIsExpired(backend.SignIn(expiresInSeconds: -60)));
        Assert.False(await repository.CheckIfTokenIsExpired(backend.SignIn()));
        Assert.True(await repository.CheckIfTokenIsExpired("unreadable-token"));
    }
}
