/*
 * Builds a small Revit model, opens it as the active document of a new UIApplication, points the
 * static ExternalEvent.Application at it and runs Startup.OnStartup, keeping the result for tests
 * to check. That step and the tests write static state (Startup, ConfigurationManager,
 * ExternalEvent.Application), so the assembly attribute turns off parallel test runs; otherwise
 * one host could replace another's state in the middle of a test.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObveRa.Tests;

/// <summary>
/// Starts the add-in the way Revit does (Startup.OnStartup on a UIControlledApplication) over a
/// small stand-in model: two wall types, a door family with two types and instances, materials.
/// </summary>
public sealed class AddinHost
{
    public Document Document { get; }
    public UIApplication UiApplication { get; }
    public UIControlledApplication Application { get; }
    public Startup Startup { get; } = new Startup();
    public Autodesk.Revit.UI.Result StartResult { get; }

    public ElementType WallType { get; }
    public FamilySymbol DoorType { get; }
    public Material Concrete { get; }

    public AddinHost(string title = "Tower", string path = "/models/Tower.rvt")
    {
        Document = new Document(title, path);
        Level level = Document.AddElement(new Level("Level 1"));
        WallType = Document.AddElement(new ElementType("Generic - 200mm", BuiltInCategory.OST_Walls, "Basic Wall"));
        Document.AddElement(new ElementType("Exterior - Brick", BuiltInCategory.OST_Walls, "Basic Wall"));
        Family door = Document.AddElement(new Family("Single Flush", BuiltInCategory.OST_Doors));
        DoorType = Document.AddElement(new FamilySymbol("0915 x 2134mm", door));
        Document.AddElement(new FamilySymbol("0813 x 2134mm", door));
        // Both instances use DoorType, so highlighting it selects two elements; neither wall type
        // has an instance.
        Document.AddElement(new FamilyInstance(DoorType, level));
        Document.AddElement(new FamilyInstance(DoorType, level));
        Concrete = Document.AddElement(new Material("Concrete", "Concrete"));
        Document.AddElement(new Material("Oak Flooring", "Wood"));

        UiApplication = new UIApplication();
        UiApplication.OpenDocument(Document);
        // Each new host overwrites this static, so external events see the host that was built
        // most recently.
        ExternalEvent.Application = UiApplication;
        Application = new UIControlledApplication(UiApplication);
        StartResult = Startup.OnStartup(Application);
    }
}
