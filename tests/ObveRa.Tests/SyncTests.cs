/*
 * Runs the sync and sync-configuration flows against the test backend without their windows. These
 * flows fetch the project's schedule products, write product data onto linked types and materials,
 * and build the Revit columns to upload. They also maintain the keynote file and the shared
 * parameters file, and bind and fill the shared parameters. Helpers set up a host with a selected
 * project and a keynote direction, and link elements by writing product and row ids into element
 * storage. Another helper repeats the sync window's row preparation. The per-project sync
 * directions decide which columns are uploaded and which values are written into the model.
 */
using Autodesk.Revit.DB;
using ObveRa.Common;
using ObveRa.Common.Repository;
using ObveRa.Common.DTO;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using Xunit;

namespace ObveRa.Tests;

/// <summary>
/// SyncWindow.Action_Click and ConfigSyncWindow.Save_Click name WPF types; these tests run the
/// non-WPF steps they call, in the same order.
/// </summary>
public class SyncTests
{
    private const string ProjectId = "10000000-0000-0000-0000-000000000001";
    /// <summary>
    /// Link with productNo "1" writes this same row id, so this is the row of whatever is linked as
    /// product 1.
    /// </summary>
    private const string OakRow = "a0000000-0000-0000-0000-000000000001";

    private static AddinHost Host(string keynoteDirection)
    {
        var host = new AddinHost();
        ApiWithoutWindows.Use();
        Startup.ProjectExtensibleStorage.SaveVariableToDocument("SelectedProjectId", ProjectId);
        // The keynote direction is saved per project. The tests use ToDaldavel to upload Revit
        // values and ToRevit to write keynotes into the model and keep them out of the upload.
        ProjectSettingsService.SetValue("Sync.RevitKeynote", keynoteDirection);
        return host;
    }

    private static void Link(ElementId id, string productNo)
    {
        // Both ids are built by appending the one-character number, so Link(id, "1") stores OakRow
        // as the row id.
        Startup.ElementExtensibleStorage.SaveProductIdToElement(id, "b0000000-0000-0000-0000-00000000000" + productNo);
        Startup.ElementExtensibleStorage.SaveRowIdToElement(id, "a0000000-0000-0000-0000-00000000000" + productNo);
    }

    private static string NewKeynoteFile(string content = "")
    {
        // A fresh file name per call keeps tests from sharing or inheriting keynote content.
        string path = Path.Combine(Path.GetTempPath(), "obvera-keynotes-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, content);
        // The path is saved in project storage because that is where
        // GetResolvedKeynoteFilePathForSync later finds it.
        Startup.ProjectExtensibleStorage.SaveVariableToDocument("KeynoteFilePath", path);
        return path;
    }

    /// <summary>SyncWindow.PrepareScheduleRows and ApplyProductInfo, step by step.</summary>
    private static RowListDTO PrepareRows(List<Product> products, List<ScheduleCustomColumn> columns,
        Dictionary<string, MasterFormatItem> lookup, string keynoteFilePath)
    {
        var rows = new List<ScheduleRow>();
        // Sync settings are read once and used for every product's columns.
        var settings = SyncDirectionService.SyncSettings.Read();
        foreach (var product in products)
        {
            var linkedElements = LinkedElements.GetLinkedElements(product);
            var instances = LinkedElements.GetLinkedInstances(linkedElements);
            var materials = LinkedElements.GetMaterials(linkedElements);
            MasterFormatItem mfItem = null;
            // The lookup is null in the upload test, and a product without a row id looks up an
            // empty key; in both cases mfItem stays null.
            lookup?.TryGetValue(product.scheduleRowId ?? "", out mfItem);
            // Model changes need an open transaction, so each product's data is applied inside
            // one. The columns are built afterwards, once the transaction has committed.
            using (var tx = new Transaction(Startup.RevitCollectorService.GetDocument(), "Apply Product Info"))
            {
                tx.Start();
                linkedElements.ForEach(e => e.ApplyProduct(product));
                tx.Commit();
            }
            rows.Add(new ScheduleRow
            {
                scheduleRowId = product.scheduleRowId,
                columns = SyncDirectionService.BuildColumns(settings, columns, linkedElements, instances, materials, product, mfItem, keynoteFilePath)
            });
        }
        return new RowListDTO { Rows = rows };
    }

    private static List<Product> LinkedProducts(ScheduleProductRefreshResult refresh)
        => refresh.Products.Where(p => p.RevitElements.Count > 0).ToList();

    private static string Value(Product product, string title)
        => product.customColumns.Single(c => c.Title == title).Data.Value;

    [Fact]
    public async Task Job9_Sync_UploadsTheModelValuesOfEachLinkedProduct()
    {
        using var backend = new TestBackend().SignedIn();
        var host = Host("ToDaldavel");
        Link(host.WallType.Id, "1");
        Link(host.DoorType.Id, "3");

        // The refresh supplies both the project's products and its custom columns, and the columns
        // decide which values are built.
        var refresh = await ScheduleProductRefreshService.RefreshAsync(ProjectId);
        var products = LinkedProducts(refresh);
        var dto = PrepareRows(products, refresh.CustomColumns, null, TypeKeynoteUtils.GetResolvedKeynoteFilePathForSync());
        Assert.True(await Startup.ApiService.UpdateScheduleRowsAsync(ProjectId, dto));
        // The epoch is saved after a successful upload; the elapsed text read at the end must then
        // be "just now".
        EpochHelper.SaveCurrentEpoch();

        // Two products are linked, the wall type and the door type, so two rows are sent.
        Assert.Equal(2, dto.Rows.Count);
        Assert.All(dto.Rows, r => Assert.Equal(3, r.columns.Count)); // the three Revit columns; Daldavel/Company ones stay
        var after = (await ScheduleProductRefreshService.RefreshAsync(ProjectId)).Products;
        var oak = after.Single(p => p.scheduleRowId == OakRow);
        var panel = after.Single(p => p.ProductId.EndsWith("3"));
        // The oak product is linked only to the wall type, which has no placed instances, so its
        // count is 0 and its level is "-".
        Assert.Equal(("Generic - 200mm", "0", "-"), (Value(oak, "Revit Family & Type"), Value(oak, "Revit Count"), Value(oak, "Revit Level")));
        // The panel product is linked to the door type, whose two instances stand on Level 1.
        Assert.Equal(("0915 x 2134mm", "2", "Level 1"), (Value(panel, "Revit Family & Type"), Value(panel, "Revit Count"), Value(panel, "Revit Level")));
        // Applying the product wrote its name into the wall type's product-name parameter.
        Assert.Equal("Oak Plank Flooring", host.WallType.get_Parameter(ConfigurationManager.ProductName).AsString());
        Assert.Equal("Last sync: just now", EpochHelper.GetElapsedSinceEpoch());
    }

    [Fact]
    public void RevitLevelAndArea_ReadTheScheduleLevel_AndCountTheComputedAreaOnlyWithoutMaterialArea()
    {
        var host = new AddinHost();
        // A hosted door has no LevelId (Revit reports InvalidElementId): its level is the schedule level.
        Level level2 = host.Document.AddElement(new Level("Level 2"));
        // This door's level comes from its schedule level, Level 2. Together with the existing
        // door on Level 1, the joined result is "Level 1, Level 2".
        host.Document.AddElement(new FamilyInstance(host.DoorType)).AddParameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM, level2.Id);
        var door = new List<RevitElement> { new RevitType(host.DoorType) };
        Assert.Equal("Level 1, Level 2", TagProcessing.GetRevitValue(TagProcessing.TagNames.Level, door, null));

        // A wall with 40 SF of concrete, whose computed area is the same 40 SF.
        var wall = host.Document.AddElement(new Element("Wall", BuiltInCategory.OST_Walls) { TypeElement = host.WallType });
        wall.SetMaterialArea(host.Concrete.Id, 40);
        wall.AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, 40.0);
        // Both the wall type and its concrete are linked. Because the wall reports a material
        // area, its computed area is not added as well, so the total is 40, not 80.
        var linked = new List<RevitElement> { new RevitType(host.WallType), new RevitMaterial(host.Concrete) };
        Assert.Equal("40", TagProcessing.GetRevitValue(TagProcessing.TagNames.Area, linked, null));
    }

    [Fact]
    public async Task Job10_KeynoteToRevit_WritesTheMasterFormatTreeAndTheKeynotesOfLinkedTypesAndMaterials()
    {
        using var backend = new TestBackend().SignedIn();
        var host = Host("ToRevit");
        Link(host.WallType.Id, "1");
        Link(host.Concrete.Id, "1");
        // The old text under "09" should be replaced by the server's text when the file is brought
        // up to date.
        string keynoteFile = NewKeynoteFile("09\tOld finishes text\n");

        string path = TypeKeynoteUtils.GetResolvedKeynoteFilePathForSync();
        Assert.Equal(keynoteFile, path);
        Assert.Equal("ToRevit", ProjectSettingsService.GetValue("Sync.RevitKeynote"));
        Assert.True(TypeKeynoteUtils.TryValidateKeynoteFilePath(path, out _));
        Assert.True(TypeKeynoteUtils.TryEnsureKeynoteFileUpToDate(path, out _));
        var products = LinkedProducts(await ScheduleProductRefreshService.RefreshAsync(ProjectId));
        // The tree is fetched only for the rows of linked products.
        var tree = await Startup.ApiService.FetchMasterFormatTreeAsync(ProjectId, products.Select(p => p.scheduleRowId).ToList());
        // It is keyed by schedule row id because PrepareRows looks up each product by its row id.
        var lookup = tree.Items.ToDictionary(i => i.ScheduleRowId, i => i);
        var keynoteColumn = new ScheduleCustomColumn { Id = Guid.NewGuid().ToString(), Name = "Revit Keynote Tag", DataSource = "Revit" };
        var rows = PrepareRows(products, new List<ScheduleCustomColumn> { keynoteColumn }, lookup, path);

        // Each line is key, text and parent key, separated by tabs. The top entry has no parent,
        // and the old "09" text has been replaced.
        Assert.Equal(new[]
        {
            "09\tFinishes", "09 60 00\tFlooring\t09", "09 64 00\tWood Flooring\t09 60 00",
            "09 64 29\tWood Strip and Plank Flooring\t09 64 00", "09 64 29.13\tEngineered Wood Plank Flooring\t09 64 29",
        }, File.ReadAllLines(keynoteFile));
        Assert.Equal("09 64 29.13", host.WallType.get_Parameter(BuiltInParameter.KEYNOTE_PARAM).AsString());
        // The linked type and the linked material both receive the deepest key of the product's
        // branch.
        Assert.Equal("09 64 29.13", host.Concrete.get_Parameter(BuiltInParameter.KEYNOTE_PARAM).AsString());
        Assert.Equal("Engineered Wood Plank Flooring", TypeKeynoteUtils.GetKeynoteText(host.WallType.Id));
        Assert.Empty(rows.Rows.Single().columns); // the keynote comes from Daldavel, so it is not sent back
    }

    [Fact]
    public void Job11_SavedDirectionsAndKeynotePath_AreWhatTheSyncResolves()
    {
        var host = Host("ToDaldavel");
        string keynoteFile = NewKeynoteFile();
        var material = new RevitMaterial(host.Concrete);
        using (var tx = new Transaction(host.Document, "mark"))
        {
            tx.Start();
            host.Concrete.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("C-1");
            tx.Commit();
        }
        var markColumn = new ScheduleCustomColumn { Id = Guid.NewGuid().ToString(), Name = "Revit Material Mark", DataSource = "Revit" };
        var unknownColumn = new ScheduleCustomColumn { Id = Guid.NewGuid().ToString(), Name = "Revit Phase", DataSource = "Revit" };
        // Settings are read again on every call, so a direction saved later is reflected in the
        // next build.
        List<ColumnData> Build() => SyncDirectionService.BuildColumns(SyncDirectionService.SyncSettings.Read(),
            new List<ScheduleCustomColumn> { markColumn, unknownColumn }, new List<RevitElement> { material }, new List<Element>(),
            new List<Material> { host.Concrete }, new Product(), null, keynoteFile);
        Assert.Equal("C-1", Build().Single().Value); // a Revit column the model has no value for is not sent

        // ConfigSyncWindow.Save_Click
        Assert.True(TypeKeynoteUtils.TryValidateKeynoteFilePath(keynoteFile, out _));
        Assert.True(TypeKeynoteUtils.TryEnsureKeynoteFileUpToDate(keynoteFile, out _));
        SettingsConfig.SetValue("Sync", "Revit");
        // The material mark direction becomes ToRevit, so the mark is written into the model and
        // no longer uploaded.
        ProjectSettingsService.SetValue("Sync.RevitMaterialMark", "ToRevit");
        Startup.ProjectExtensibleStorage.SaveVariableToDocument("KeynoteFilePath", keynoteFile);

        Assert.Equal("ToRevit", SyncDirectionService.SyncSettings.Read().RevitMaterialMark);
        Assert.Empty(Build());
        Assert.Equal(keynoteFile, TypeKeynoteUtils.GetResolvedKeynoteFilePathForSync());
        Assert.Equal("Revit", SettingsConfig.GetValue("Sync"));
        Assert.False(TypeKeynoteUtils.TryValidateKeynoteFilePath(keynoteFile + ".missing", out string error));
        // A file that does not exist is rejected with a message starting "Invalid File".
        Assert.StartsWith("Invalid File", error);
    }

    [Fact]
    public async Task Job12_MhParameters_AreMappedSavedComparedAndWrittenToTheSharedParametersFile()
    {
        using var backend = new TestBackend().SignedIn();
        var host = Host("ToDaldavel");
        var defs = await SharedParametersSyncService.GetAvailableParametersAsync(ProjectId);
        // The definitions must arrive in the order the server lists them.
        Assert.Equal(new[] { "MH_Finish", "MH_Fire_Rating_min", "MH_Approval_Status", "MH_Company_Spec", "MH_Supplier_Note", "MH_Preference" },
            defs.Select(d => d.RevitParamName));
        var byName = defs.ToDictionary(d => d.RevitParamName);
        Assert.Equal((MhParameterCategory.ProductData, "NUMBER"), (byName["MH_Fire_Rating_min"].Category, byName["MH_Fire_Rating_min"].RevitDataType));
        Assert.Equal((MhParameterCategory.ProjectData, "TEXT"), (byName["MH_Approval_Status"].Category, byName["MH_Approval_Status"].RevitDataType));
        Assert.Equal(MhParameterCategory.SpecialCompanyData, byName["MH_Company_Spec"].Category);
        Assert.Equal(MhParameterCategory.CompanyData, byName["MH_Supplier_Note"].Category);
        // The company logo address is built from the backend's base URL.
        Assert.Equal(backend.Url + "/assets/logos/northwind.png", byName["MH_Supplier_Note"].CompanyLogoUrl);

        string file = Path.Combine(Path.GetTempPath(), "obvera-sp-" + Guid.NewGuid().ToString("N") + ".txt");
        // The first write puts only Finish into the file, so the later comparison has one existing
        // field and two new ones.
        Assert.True(SharedParametersSyncService.TryUpdateSharedParametersFile(defs, new[] { byName["MH_Finish"].Id }, file, out _));
        var enabled = new[] { "MH_Finish", "MH_Approval_Status", "MH_Company_Spec" }.Select(n => byName[n].Id).ToList();
        var pending = SharedParametersSyncService.GetPendingChanges(defs, enabled, file);
        Assert.Equal(new[] { "Approval Status (MH_Approval_Status)", "Company Spec (MH_Company_Spec)" }, pending.NewFields); // the model binds neither
        Assert.Equal(new[] { "Finish (MH_Finish)" }, pending.ExistingFields);

        Assert.True(SharedParametersSyncService.TryUpdateSharedParametersFile(defs, enabled, file, out _));
        var lines = File.ReadAllLines(file);
        Assert.Single(lines, l => l.StartsWith("GROUP\t") && l.EndsWith("\tDaldavel Parameters"));
        var paramNames = lines.Where(l => l.StartsWith("PARAM\t")).Select(l => l.Split('\t')[2]).ToList();
        // Each enabled parameter gets a plain entry and a second one with an MH_M_ prefix. They
        // follow the order of the enabled list.
        Assert.Equal(new[] { "MH_Finish", "MH_M_Finish", "MH_Approval_Status", "MH_M_Approval_Status", "MH_Company_Spec", "MH_M_Company_Spec" }, paramNames);
        Assert.True(SharedParametersSyncService.TryUpdateSharedParametersFile(defs, enabled, file, out _));
        // Writing the same selection again leaves the file identical, so an update adds nothing
        // twice.
        Assert.Equal(lines, File.ReadAllLines(file));
        string other = file + ".2.txt";
        SharedParametersSyncService.TryUpdateSharedParametersFile(defs, enabled.Take(1), other, out _);
        // The same parameter produces the same line in a different file, so its identity does not
        // depend on the file it is written to.
        Assert.Equal(lines.First(l => l.Contains("\tMH_Finish\t")), File.ReadAllLines(other).First(l => l.Contains("\tMH_Finish\t")));

        await SharedParametersSyncService.AppendAndLoadAsync(enabled, file);
        // Loading makes this file the document's shared parameters file, stored as a full path.
        Assert.Equal(Path.GetFullPath(file), SharedParametersSyncService.GetDocumentSharedParametersFilePath());
        using (var tx = new Transaction(host.Document, "bind"))
        {
            tx.Start();
            var categories = new CategorySet();
            categories.Insert(host.WallType.Category);
            var group = host.Document.Application.OpenSharedParameterFile().Groups.get_Item("Daldavel Parameters");
            // Company Spec is bound by hand to the wall category so the next comparison sees it as
            // active.
            host.Document.ParameterBindings.Insert(group.Definitions.get_Item("MH_Company_Spec"), new TypeBinding(categories));
            tx.Commit();
        }
        pending = SharedParametersSyncService.GetPendingChanges(defs, enabled, file); // a bound parameter is active, in neither list
        Assert.Equal(new[] { "Finish (MH_Finish)", "Approval Status (MH_Approval_Status)" }, pending.ExistingFields);
        Assert.Empty(pending.NewFields);
        SharedParametersSyncService.SaveProjectState(new MhSharedParamsProjectState { EnabledParameterIds = enabled.ToHashSet() });
        Assert.Equal(enabled.ToHashSet(), SharedParametersSyncService.ReadProjectState().EnabledParameterIds);
        // Once the enabled set is saved as project state, nothing is reported as new.
        Assert.Empty(SharedParametersSyncService.GetPendingChanges(defs, enabled, file).NewFields);
    }

    [Fact]
    public async Task ApplyToLinkedTypes_BindsTheLoadedEnabledParametersAndWritesThemOnLinkedTypesAndMaterials()
    {
        using var backend = new TestBackend().SignedIn();
        var host = Host("ToDaldavel");
        Link(host.WallType.Id, "1");
        Link(host.Concrete.Id, "3");
        var products = LinkedProducts(await ScheduleProductRefreshService.RefreshAsync(ProjectId));
        var defs = await SharedParametersSyncService.GetAvailableParametersAsync(ProjectId);
        // Nothing is loaded or enabled yet, so nothing is written.
        Assert.Equal(0, MhSharedParametersApplyService.ApplyToLinkedTypes(host.Document, defs, products));

        // Config Sync once loaded Company Spec too; only Finish and Fire Rating stay enabled.
        var enabled = defs.Where(d => d.RevitParamName is "MH_Finish" or "MH_Fire_Rating_min").Select(d => d.Id).ToHashSet();
        string file = Path.Combine(Path.GetTempPath(), "obvera-sp-" + Guid.NewGuid().ToString("N") + ".txt");
        var loaded = enabled.Append(defs.Single(d => d.RevitParamName == "MH_Company_Spec").Id).ToList();
        Assert.True(SharedParametersSyncService.TryUpdateSharedParametersFile(defs, loaded, file, out _));
        await SharedParametersSyncService.AppendAndLoadAsync(loaded, file);
        SharedParametersSyncService.SaveProjectState(new MhSharedParamsProjectState { EnabledParameterIds = enabled });
        // Types receive the plain parameters and materials the MH_M_ ones; only the enabled
        // parameters take part.
        Assert.Equal(3, MhSharedParametersApplyService.ApplyToLinkedTypes(host.Document, defs, products));
        Assert.Equal("Matte, Satin", host.WallType.LookupParameter("MH_Finish").AsString());
        // Company Spec is in the file and loaded but not enabled, so it is never bound.
        Assert.Null(host.WallType.LookupParameter("MH_Company_Spec"));
        Assert.False(host.WallType.LookupParameter("MH_Fire_Rating_min").HasValue); // bound, but the oak floor has no rating
        Assert.Equal("", host.Concrete.LookupParameter("MH_M_Finish").AsString()); // the panel's finish is empty
        Assert.Equal(60.0, host.Concrete.LookupParameter("MH_M_Fire_Rating_min").AsDouble());

        // A second run with a door type linked extends the type binding instead of binding again.
        Link(host.DoorType.Id, "1");
        products = LinkedProducts(await ScheduleProductRefreshService.RefreshAsync(ProjectId));
        // The newly linked door type raises the count by one.
        Assert.Equal(4, MhSharedParametersApplyService.ApplyToLinkedTypes(host.Document, defs, products));
        var group = host.Document.Application.OpenSharedParameterFile().Groups.get_Item("Daldavel Parameters");
        var finish = Assert.IsType<TypeBinding>(host.Document.ParameterBindings.get_Item(group.Definitions.get_Item("MH_Finish")));
        // The type binding now covers both the wall and the door categories.
        Assert.True(finish.Categories.Contains(host.WallType.Category) && finish.Categories.Contains(host.DoorType.Category));
        // The material variant is bound per instance, not per type.
        Assert.IsType<InstanceBinding>(host.Document.ParameterBindings.get_Item(group.Definitions.get_Item("MH_M_Finish")));
        Assert.False(host.Document.ParameterBindings.Contains(group.Definitions.get_Item("MH_Company_Spec")));
    }
}
