// Stand-in for Revit's part in running the add-in: reads the .addin manifest, loads the add-in's
// assembly, calls its IExternalApplication.OnStartup with the Revit stand-in, prints the ribbon it
// built, then runs the named command against a small stand-in model. WPF can't run on this machine,
// so a command runs up to the first window it opens.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

if (args.Length < 1)
{
    Console.WriteLine("usage: RevitHost <path to ObveRa.addin next to the built ObveRa.dll> [CommandClassName]");
    return 2;
}

string manifestPath = Path.GetFullPath(args[0]);
XElement addin = XDocument.Load(manifestPath).Root!.Element("AddIn")!;
string assemblyPath = Path.Combine(Path.GetDirectoryName(manifestPath)!, addin.Element("Assembly")!.Value);
Assembly assembly = Assembly.LoadFrom(assemblyPath);

// A small model: two wall types, a door family with two types placed twice, two materials.
var document = new Document("Sample Tower", Path.Combine(Path.GetTempPath(), "Sample Tower.rvt"));
Level level = document.AddElement(new Level("Level 1"));
document.AddElement(new ElementType("Generic - 200mm", BuiltInCategory.OST_Walls, "Basic Wall"));
document.AddElement(new ElementType("Exterior - Brick", BuiltInCategory.OST_Walls, "Basic Wall"));
Family door = document.AddElement(new Family("Single Flush", BuiltInCategory.OST_Doors));
FamilySymbol doorType = document.AddElement(new FamilySymbol("0915 x 2134mm", door));
document.AddElement(new FamilySymbol("0813 x 2134mm", door));
document.AddElement(new FamilyInstance(doorType, level));
document.AddElement(new FamilyInstance(doorType, level));
document.AddElement(new Material("Concrete", "Concrete"));
document.AddElement(new Material("Oak Flooring", "Wood"));

var uiApplication = new UIApplication();
uiApplication.OpenDocument(document);
var controlled = new UIControlledApplication(uiApplication);

var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addin.Element("FullClassName")!.Value, true)!)!;
Console.WriteLine($"OnStartup: {application.OnStartup(controlled)}");
foreach (RibbonPanel panel in controlled.Panels)
{
    Console.WriteLine($"[{panel.TabName}] {panel.Name}");
    foreach (PushButton button in panel.GetItems().OfType<PushButton>())
        Console.WriteLine($"  {button.ItemText.Replace('\n', ' '),-18} {button.ClassName}  (available: {button.AvailabilityClassName})");
}

int exit = 0;
if (args.Length > 1)
{
    PushButton button = controlled.Panels.SelectMany(p => p.GetItems().OfType<PushButton>())
        .First(b => b.ClassName.EndsWith("." + args[1]) || b.Name == args[1]);
    var available = (IExternalCommandAvailability)Activator.CreateInstance(assembly.GetType(button.AvailabilityClassName, true)!)!;
    try
    {
        Console.WriteLine($"{button.Name} available: {available.IsCommandAvailable(uiApplication, null)}");
    }
    catch (Exception ex)
    {
        // The session token lives in the Windows registry, which this machine doesn't have.
        Console.WriteLine($"{button.Name} availability could not be read here: {ex.GetType().Name}");
    }

    var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(button.ClassName, true)!)!;
    string message = null;
    try
    {
        Console.WriteLine($"{button.Name}: {command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet())}");
    }
    catch (FileNotFoundException ex) when (ex.FileName?.StartsWith("Presentation") == true || ex.FileName?.StartsWith("WindowsBase") == true)
    {
        Console.WriteLine($"{button.Name}: stopped at its first window (WPF is not on this machine: {ex.FileName})");
    }
}

Console.WriteLine($"OnShutdown: {application.OnShutdown(controlled)}");
return exit;
