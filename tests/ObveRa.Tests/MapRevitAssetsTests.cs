using Autodesk.Revit.DB;
using ObveRa.Common;
using ObveRa.Common.Models;
using ObveRa.Common.Utils;
using Xunit;

namespace ObveRa.Tests;

/// <summary>
/// Job 4, Map Revit Assets. The pages and their view models name WPF types, so the apply step of
/// ProductAssetsWindow.ApplySelection_Click is run here piece by piece, in its order, on elements
/// read from the model the way the Revit assets list reads them.
/// </summary>
public class MapRevitAssetsTests
{
    private static Product Product(string id, string rowId) => new Product
    {
        ProductId = id,
        scheduleRowId = rowId,
        Name = "Oak Plank Flooring " + id,
        companyName = "Northwind Surfaces",
        Categories = new List<DaldavelCategory> { new DaldavelCategory { categoryProductUrl = "/project/p/project-schedule?schlid=" + rowId } }
    };

    /// <summary>The steps of ProductAssetsWindow.ApplySelection_Click: one transaction for both lists.</summary>
    private static void Apply(Product product, List<RevitElement> selected, List<RevitElement> unselected)
    {
        using var tr = new Transaction(Startup.RevitCollectorService.GetDocument(), "Apply Product");
        tr.Start();
        var options = tr.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new IgnoreWarningsPreprocessor());
        tr.SetFailureHandlingOptions(options);
        selected.ForEach(e => e.ApplyProduct(product));
        unselected.ForEach(e => e.ClearProductData(product));
        tr.Commit();
    }

    [Fact]
    public void ChoosingAProductForATypeAndAMaterial_StoresItOnThem_AndTheProductListsTheType()
    {
        var host = new AddinHost();
        var wall = new RevitType(host.WallType);
        var concrete = Startup.RevitCollectorService.GetRevitMaterial().Single(m => m.Name == "Concrete");
        Assert.Null(wall.DaldavelProductId);
        var oak = Product("b-1", "a-1");

        Apply(oak, new List<RevitElement> { wall, concrete }, new List<RevitElement>());

        Assert.Equal("a-1", Startup.ElementExtensibleStorage.RetrieveRowIdFromElement(host.WallType.Id));
        Assert.Equal(oak.Name, host.WallType.get_Parameter(ConfigurationManager.ProductName).AsString());
        Assert.Equal("Northwind Surfaces", host.Concrete.get_Parameter(ConfigurationManager.Manufacturer).AsString());
        Assert.Equal("/project/p/project-schedule?schlid=a-1", host.Concrete.get_Parameter(ConfigurationManager.Url).AsString());
        // Read again from the model, as the next Revit assets page and the product do.
        Assert.Equal("b-1", new RevitType(host.WallType).DaldavelProductId);
        Assert.Equal("a-1", new RevitMaterial(host.Concrete).DaldavelScheduleRowId);
        oak.CollectProductRevitTypes();
        Assert.Equal(host.WallType.Id, Assert.Single(oak.RevitElements).ElementId);
    }
}
