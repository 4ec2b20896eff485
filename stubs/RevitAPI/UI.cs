// Stand-in for Revit's UI API: the application and document the host hands to a command, and the
// ribbon types that App.OnStartup fills. What Revit would show on screen is written to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Document OpenDocumentFile(string fileName) => Document.Open(fileName);
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Events;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public event EventHandler<IdlingEventArgs> Idling;

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            return ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
        }

        internal void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                Document.ActiveView = value;
                Console.WriteLine($"Active view: {value.Name}");
            }
        }

        public void ShowElements(Element element)
        {
            // This stub only writes a line to the console and neither changes the active view nor
            // zooms, which Revit may do to show the element.
            Console.WriteLine($"Shown in view '{ActiveView.Name}': element {element.Id} ({element.Category?.Name})");
        }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>
        /// Nothing in this stub raises this event, unlike Revit, which raises it while the
        /// application is idle; only UIApplication's Idling can be fired, through RaiseIdling.
        /// </summary>
        public event EventHandler<IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new ArgumentException($"The tab \"{tabName}\" already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels)) throw new ArgumentException($"The tab \"{tabName}\" does not exist.");
            if (panels.Any(p => p.Name == panelName)) throw new ArgumentException($"The panel \"{panelName}\" already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _tabs.TryGetValue(tabName, out List<RibbonPanel> p) ? p.ToList() : new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }
        public IList<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PulldownButtonData ? new PulldownButton(itemData.Name) : (RibbonItem)new PushButton((PushButtonData)itemData);
            Items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        protected RibbonButton(string name) : base(name) { }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data.Name) { ClassName = data.ClassName; }
        public string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> _buttons = new List<PushButton>();
        internal PulldownButton(string name) : base(name) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            _buttons.Add(button);
            return button;
        }
    }
}

namespace Autodesk.Windows
{
    public class RibbonControl : System.Windows.Controls.Control { }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; internal set; }
    }
}
