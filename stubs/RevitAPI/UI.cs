// Stand-in for the Revit API (RevitAPIUI.dll): UI application, commands, external events, ribbon and attributes.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>Stores the ids last given to SetElementIds.</summary>
    public class Selection
    {
        private List<ElementId> ids = new List<ElementId>();
        public void SetElementIds(ICollection<ElementId> elementIds)
            => ids = (elementIds ?? throw new ArgumentNullException(nameof(elementIds))).ToList();
        public ICollection<ElementId> GetElementIds() => ids.ToList();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum UITheme { Light = 0, Dark = 1 }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document ?? throw new ArgumentNullException(nameof(document)); }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application ?? throw new ArgumentNullException(nameof(application)); }
        public UIApplication() : this(new Autodesk.Revit.ApplicationServices.Application()) { }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        /// <summary>Settable by a host (null = no document open).</summary>
        public UIDocument ActiveUIDocument { get; set; }

        /// <summary>Host helper: makes the document active (it joins this application) and returns its UIDocument.</summary>
        public UIDocument OpenDocument(Document document)
        {
            document.Application = Application;
            return ActiveUIDocument = new UIDocument(document);
        }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>
    /// Raise runs the handler at once (synchronously) with ExternalEvent.Application: set by the host,
    /// or else the UIApplication of the first UIControlledApplication created.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        /// <summary>Host hook: the UIApplication handlers receive.</summary>
        public static UIApplication Application { get; set; }

        public static ExternalEvent Create(IExternalEventHandler handler)
            => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));
        /// <summary>
        /// Revit only queues the request and runs the handler later, when it is idle. Raise can
        /// also answer Pending there. This stub calls Execute inside Raise and always answers
        /// Accepted.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            handler.Execute(Application);
            return ExternalEventRequest.Accepted;
        }
        public void Dispose() { }
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        internal abstract RibbonItem CreateItem();
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        internal override RibbonItem CreateItem() => new PushButton(this);
    }

    public class RibbonItem
    {
        internal RibbonItem(string name, string text) { Name = name; ItemText = text; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            ToolTip = data.ToolTip; AssemblyName = data.AssemblyName; ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; }
        public string Name { get; }
        /// <summary>Host helper: the tab holding this panel.</summary>
        public string TabName { get; }

        /// <summary>Item names are unique within a panel (ArgumentException otherwise, as Revit).</summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new ArgumentNullException(nameof(itemData));
            if (items.Any(i => i.Name == itemData.Name)) throw new ArgumentException($"An item named '{itemData.Name}' already exists in panel '{Name}'.");
            var item = itemData.CreateItem();
            items.Add(item);
            return item;
        }
        public IList<RibbonItem> GetItems() => items.ToList();
    }

    /// <summary>
    /// What an IExternalApplication receives. The UIApplication is kept in a private field (read by
    /// reflection in the add-in); tabs and panels are listed for the host, which also raises the events.
    /// </summary>
    public class UIControlledApplication
    {
        private readonly UIApplication uiApplication;
        private readonly List<string> tabs = new List<string>();
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public UIControlledApplication(UIApplication application)
        {
            uiApplication = application ?? throw new ArgumentNullException(nameof(application));
            ExternalEvent.Application ??= application;
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(application.Application);
        }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) throw new ArgumentException("The tab name is empty.", nameof(tabName));
            if (tabs.Contains(tabName)) throw new ArgumentException($"A tab named '{tabName}' already exists.", nameof(tabName));
            tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName)) throw new ArgumentException($"No tab named '{tabName}'.", nameof(tabName));
            if (panels.Any(p => p.TabName == tabName && p.Name == panelName)) throw new ArgumentException($"A panel named '{panelName}' already exists.", nameof(panelName));
            var panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }

        /// <summary>Host helpers: created tabs and panels, and raising DocumentOpened / ViewActivated.</summary>
        public IReadOnlyList<string> Tabs => tabs;
        public IReadOnlyList<RibbonPanel> Panels => panels;
        public void RaiseDocumentOpened(Document document) => ControlledApplication.RaiseDocumentOpened(document);
        public void RaiseViewActivated(Document document) => ViewActivated?.Invoke(uiApplication, new ViewActivatedEventArgs(document));
    }
}
