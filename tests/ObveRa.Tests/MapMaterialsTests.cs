/*
 * Checks the Map Materials path against a TestBackend and a new AddinHost per test. Product ids
 * and schedule row ids stored in an element's extensible storage decide which Revit types and
 * materials ScheduleProductRefreshService attaches to each product. Applying or clearing a product
 * inside a transaction writes both its parameters and that storage. Other tests cover how tag
 * cells and tag headers are filled and stored, and how highlighting changes the selection.
 */
using Autodesk.Revit.DB;
using ObveRa.Common;
using ObveRa.Common.Forms.ViewModels.ScheduleViewModel;
using ObveRa.Common.Models;
using ObveRa.Common.Repository;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using Xunit;

namespace ObveRa.Tests;

/// <summary>Map Materials (jobs 3, 5, 7): the schedule's products, their links to Revit types and materials, tags, highlight.</summary>
public class MapMaterialsTests
{
    private const string Harbor = "10000000-0000-0000-0000-000000000001";
    private const string Oak = "b0000000-0000-0000-0000-000000000001";
    private const string OakRow = "a0000000-0000-0000-0000-000000000001";
    private const string Panel = "b0000000-0000-0000-0000-000000000003";
    private const string PanelRow = "a0000000-0000-0000-0000-000000000003";
    private const string Tile = "b0000000-0000-0000-0000-000000000002";
    private const string TileRow = "a0000000-0000-0000-0000-000000000002";

    private static Product Product(string id, string row, string name) => new Product { ProductId = id, scheduleRowId = row, Name = name };

    /// <summary>
    /// Builds a column value. The options become BoundedData for every type, but only a Metric
    /// column also gets them as MetricData, parsed with double.Parse, so Metric options must be
    /// numeric. Other types get null MetricData, and no options give an empty BoundedData list.
    /// </summary>
    private static ProductCustomColumn Column(string title, string type, string value, params string[] options) => new ProductCustomColumn
    {
        Title = title,
        Data = new ColumnData
        {
            TypeName = type, Value = value,
            BoundedData = options.Select(o => new BoundedDataItem { Name = o }).ToList(),
            MetricData = type == "Metric" ? options.Select(o => new MetricDatum { Value = double.Parse(o) }).ToList() : null
        }
    };

    private static void Link(Element element, string productId, string rowId)
    {
        Startup.ElementExtensibleStorage.SaveProductIdToElement(element.Id, productId);
        Startup.ElementExtensibleStorage.SaveRowIdToElement(element.Id, rowId);
    }

    [Fact]
    public async Task Refresh_ReturnsTheProjectsProductsWithTheTypesAndMaterialsLinkedInElementStorage()
    {
        var host = new AddinHost();
        using var backend = new TestBackend().SignedIn();
        // Runs after the host is built, so the proxy is the ApiService in place when RefreshAsync
        // runs. It also makes Json.NET skip Product's WPF image property.
        ApiWithoutWindows.Use();
        Link(host.DoorType, Oak, OakRow);
        Link(host.Concrete, Panel, PanelRow);
        // The wall type gets the Tile product id but a row id that is not Tile's row, which the
        // refresh must not count as a link.
        Link(host.WallType, Tile, "a row of another schedule");

        // As Sync calls it: the linked types and the materials are read from the model.
        var refresh = await ScheduleProductRefreshService.RefreshAsync(Harbor);
        Assert.Equal(9, refresh.CustomColumns.Count);
        var products = refresh.Products.ToDictionary(p => p.ProductId);
        // The columns' values come with the products: custom fields, Daldavel columns by feature id, special columns.
        Assert.Equal((6, 2, 1), (products[Oak].customColumns.Count, products[Oak].daldavelColumns.Count, products[Oak].specialColumns.Count));
        // The door type was linked through DoorType, a FamilySymbol, and is returned as a
        // RevitType carrying the stored product id.
        var door = Assert.IsType<RevitType>(Assert.Single(products[Oak].RevitElements));
        Assert.Equal(("0915 x 2134mm", Oak), (door.Name, door.DaldavelProductId));
        var concrete = Assert.IsType<RevitMaterial>(Assert.Single(products[Panel].RevitElements));
        Assert.Equal(("Concrete", "Concrete"), (concrete.Name, concrete.Class));
        // Matching needs the row id as well as the product id, so the wall type linked with the
        // foreign row is left out.
        Assert.Empty(products[Tile].RevitElements);

        // As the schedule calls it, with the elements it collected (families can't be built here: RevitFamily needs WPF).
        var collected = new List<RevitElement> { new RevitType(host.WallType), new RevitType(host.DoorType), new RevitMaterial(host.Concrete) };
        products = (await ScheduleProductRefreshService.RefreshAsync(Harbor, collected)).Products.ToDictionary(p => p.ProductId);
        // When a collected list is passed in, the refresh attaches those same objects instead of
        // reading new ones from the model, which Assert.Same checks.
        Assert.Same(collected[1], products[Oak].RevitElements.Single());
        Assert.Same(collected[2], products[Panel].RevitElements.Single());
        Assert.Empty(products[Tile].RevitElements);
    }

    [Fact]
    public void ApplyProduct_WritesTheProductOnATypeAndAMaterial_AndClearingRemovesIt()
    {
        var host = new AddinHost();
        var product = new Product
        {
            Name = "Oak Plank Flooring", companyName = "Northwind Surfaces", ProductId = Oak, scheduleRowId = OakRow,
            Categories = new List<DaldavelCategory> { new DaldavelCategory { categoryProductUrl = "https://portal.example/oak" } }
        };
        var type = new RevitType(host.DoorType);
        var material = new RevitMaterial(host.Concrete);

        // As ApplyMaterialsWindow.ApplySelection_Click does.
        void InApplyTransaction(Action action)
        {
            // Same transaction setup as the apply window: the warnings preprocessor is set on the
            // options before the action runs, and Commit applies the changes.
            using var tr = new Transaction(host.Document, "Apply Product");
            tr.Start();
            var options = tr.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new IgnoreWarningsPreprocessor());
            tr.SetFailureHandlingOptions(options);
            action();
            tr.Commit();
        }
        InApplyTransaction(() => { type.ApplyProduct(product); material.ApplyProduct(product); });

        foreach (Element element in new Element[] { host.DoorType, host.Concrete })
        {
            Assert.Equal("Oak Plank Flooring", element.get_Parameter(ConfigurationManager.ProductName).AsString());
            Assert.Equal("Northwind Surfaces", element.get_Parameter(ConfigurationManager.Manufacturer).AsString());
            Assert.Equal("https://portal.example/oak", element.get_Parameter(ConfigurationManager.Url).AsString());
            // Besides the three parameters, the link is kept in extensible storage as the product
            // id and the product's schedule row id.
            Assert.Equal(Oak, Startup.ElementExtensibleStorage.RetrieveProductIdFromElement(element.Id));
            Assert.Equal(OakRow, Startup.ElementExtensibleStorage.RetrieveRowIdFromElement(element.Id));
        }
        // New RevitType objects read the link back from storage, not from the object that applied
        // it.
        Assert.Equal((Oak, OakRow), (new RevitType(host.DoorType).DaldavelProductId, new RevitType(host.DoorType).DaldavelScheduleRowId));

        // Clearing for another product leaves the link; clearing for this one removes it.
        InApplyTransaction(() => type.ClearProductData(new Product { ProductId = Panel }));
        // ClearProductData with a product whose id differs from the stored one leaves the link in
        // place.
        Assert.Equal(Oak, Startup.ElementExtensibleStorage.RetrieveProductIdFromElement(host.DoorType.Id));
        InApplyTransaction(() => { type.ClearProductData(product); material.ClearProductData(product); });
        foreach (Element element in new Element[] { host.DoorType, host.Concrete })
        {
            // Cleared parameters read back as empty strings, while the storage lookups return
            // null.
            Assert.Equal("", element.get_Parameter(ConfigurationManager.ProductName).AsString());
            Assert.Equal("", element.get_Parameter(ConfigurationManager.Manufacturer).AsString());
            Assert.Equal("", element.get_Parameter(ConfigurationManager.Url).AsString());
            Assert.Null(Startup.ElementExtensibleStorage.RetrieveProductIdFromElement(element.Id));
            Assert.Null(Startup.ElementExtensibleStorage.RetrieveRowIdFromElement(element.Id));
        }
    }

    [Fact]
    public async Task TagCells_AreFilledFromTheProductsColumns()
    {
        new AddinHost();
        using var backend = new TestBackend().SignedIn();
        var columns = await new ApiRepository(new HttpClient()).GetCustomScheduleColumnsAsync(Harbor);
        var oak = Product(Oak, OakRow, "Oak Plank Flooring");
        oak.customColumns = new List<ProductCustomColumn> { Column("Revit Level", "Text", "Level 1"), Column("Approval Status", "Bounded", "Approved", "Approved") };
        // Finish has no Value, so its cell below is built from its two options; the Fire Rating
        // cell comes from its metric values.
        oak.daldavelColumns = new List<ProductCustomColumn> { Column("Finish", "Bounded", null, "Matte", "Satin"), Column("Fire Rating (min)", "Metric", null, "90", "120") };
        oak.specialColumns = new List<ProductCustomColumn> { Column("Company Spec", "Text", "NW-OAK-20") };

        // As ScheduleViewModel.CreateItemModel asks for a row's cell.
        (string, bool) Cell(string column) => TagProcessing.GetTagContentCustom(column, new List<RevitElement> { null }, columns, oak);
        Assert.Equal(("Level 1", false), Cell("Revit Level"));            // Revit column: the product's custom columns
        Assert.Equal(("Approved", false), Cell("Approval Status"));       // Daldavel custom field
        Assert.Equal(("Matte, Satin", true), Cell("Finish"));             // Daldavel feature column, several values
        Assert.Equal(("90, 120", true), Cell("Fire Rating (min)"));       // metric values
        Assert.Equal(("NW-OAK-20", false), Cell("Company Spec"));         // special column
        Assert.Equal(("-", false), Cell("Revit Count"));                  // no value for the product
        Assert.Equal(("-", false), Cell("No such column"));
    }

    [Fact]
    public void TagHeaders_AreKeptInTheModel_AndAClearedSlotIsStoredAsEmpty()
    {
        new AddinHost();
        var headers = new TagHeaderObject
        {
            Tag01HeaderProperty = new ScheduleCustomColumn { Name = "Finish" },
            Tag02HeaderProperty = null,
        };

        // Setting a header slot writes the column's name into the document's storage under Tag01,
        // Tag02 and so on. A null column is stored as the text Empty.
        Assert.Equal("Finish", Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("Tag01"));
        Assert.Equal("Empty", Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("Tag02"));
        // The null slot's header reads back as an empty string, while the set slot's tooltip is
        // the column name.
        Assert.Equal(("Finish", ""), (headers.Tag01HeaderTooltip, headers.Tag02Header));
    }

    [Fact]
    public void Highlight_SelectsTheInstancesOfALinkedTypeInTheActiveView()
    {
        var host = new AddinHost();
        var selection = host.UiApplication.ActiveUIDocument.Selection;
        // Both placed door instances, in the order the document lists them, which is the order the
        // selection must match.
        var doorInstances = host.Document.Elements.OfType<FamilyInstance>().Select(i => i.Id).ToList();

        // Returns true because DoorType has instances, and those instances become the selection.
        Assert.True(new RevitType(host.DoorType).HighlightAllInstances());
        Assert.Equal(doorInstances, selection.GetElementIds());

        // No instances placed: nothing is selected and the schedule says so.
        Assert.False(new RevitType(host.WallType).HighlightAllInstances());
        Assert.False(new RevitMaterial(host.Concrete).HighlightAllInstances());
        // A false result leaves the earlier selection as it was: the two doors are still selected.
        Assert.Equal(doorInstances, selection.GetElementIds());
    }
}
