// Stand-in for Revit's API (Autodesk.Revit.UI): written from the add-ins' calls. It keeps the
// ribbon an add-in builds, the open views and their zoom, and the external events that wait for
// the host's idle loop.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Stays IntPtr.Zero unless a caller sets it, while Revit gives the handle of its main
        /// window.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
    }

    public class UIDocument
    {
        private readonly List<UIView> _openViews = new List<UIView>();

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection();
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        /// <summary>
        /// Setting it opens the view; not allowed while a transaction is open.
        /// </summary>
        public View ActiveView
        {
            get { return Document.ActiveView; }
            set
            {
                if (Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view can't change while a transaction is open.");
                if (value == null || value.Document != Document || value.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view can't be made active.");
                if (_openViews.All(view => view.ViewId != value.Id)) _openViews.Add(new UIView(value.Id));
                Document.ActiveView = value;
            }
        }

        /// <summary>
        /// The list starts empty and only grows: views made active are added and none is ever
        /// removed, while Revit lists the views open in windows.
        /// </summary>
        public IList<UIView> GetOpenUIViews() { return _openViews.ToList(); }
    }

    public class UIView
    {
        private IList<XYZ> _corners = new List<XYZ>();

        internal UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        /// <summary>
        /// Only stores the corners. GetZoomCorners returns them as passed, or an empty list before
        /// any zoom, whereas Revit always reports the two corners of the view's actual zoomed
        /// extent.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { _corners = new List<XYZ> { viewCorner1, viewCorner2 }; }

        public IList<XYZ> GetZoomCorners() { return _corners.ToList(); }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(string versionNumber)
        {
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(versionNumber);
        }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        /// <summary>
        /// The tab names in the order they were created, for the host to show the ribbon.
        /// </summary>
        public IList<string> RibbonTabNames { get { return _tabs.Keys.ToList(); } }

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab \"" + tabName + "\" already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panels = Panels(tabName);
            if (panels.Any(panel => panel.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel \"" + panelName + "\" already exists.");
            var created = new RibbonPanel(panelName);
            panels.Add(created);
            return created;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) { return Panels(tabName).ToList(); }

        private List<RibbonPanel> Panels(string tabName)
        {
            if (!_tabs.TryGetValue(tabName ?? string.Empty, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab \"" + tabName + "\".");
            return panels;
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        /// <summary>
        /// The item keeps only the name, text, tooltip and, for a push button, the class name.
        /// LongDescription, the images and AssemblyName are dropped, while Revit's item carries
        /// them.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(item => item.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The item \"" + itemData.Name + "\" already exists.");
            var button = itemData as PushButtonData;
            RibbonItem created = button != null ? new PushButton(button.ClassName) : new RibbonItem();
            created.Name = itemData.Name;
            created.ItemText = itemData.Text;
            created.ToolTip = itemData.ToolTip;
            _items.Add(created);
            return created;
        }

        public IList<RibbonItem> GetItems() { return _items.ToList(); }
    }

    public class RibbonItem
    {
        private ContextualHelp _help;

        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }

        public void SetContextualHelp(ContextualHelp contextualHelp) { _help = contextualHelp; }

        public ContextualHelp GetContextualHelp() { return _help; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(string className) { ClassName = className; }

        public string ClassName { get; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }

        // Held as object, so this class loads where WPF is missing (Mono).
        private object _image;
        private object _largeImage;

        public System.Windows.Media.ImageSource Image
        {
            get { return (System.Windows.Media.ImageSource)_image; }
            set { _image = value; }
        }

        public System.Windows.Media.ImageSource LargeImage
        {
            get { return (System.Windows.Media.ImageSource)_largeImage; }
            set { _largeImage = value; }
        }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public enum ContextualHelpType
    {
        None = 0,
        Url = 3,
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Close = 8,
    }

    public static class TaskDialog
    {
        /// <summary>
        /// There is no window: the title and text go to standard output.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public enum ExternalEventRequest
    {
        Accepted = 0,
        Pending = 1,
        Denied = 2,
        TimedOut = 3,
    }

    /// <summary>
    /// A raised event stays pending until the host's idle loop, or a test, calls RunPending.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            return new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler"));
        }

        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        /// <summary>
        /// Runs every raised handler once, as Revit does when it is idle; returns how many ran.
        /// </summary>
        public static int RunPending(UIApplication application)
        {
            List<ExternalEvent> due;
            lock (Raised)
            {
                due = Raised.ToList();
                Raised.Clear();
            }
            foreach (var raised in due) raised._handler.Execute(application);
            return due.Count;
        }

        public void Dispose()
        {
            lock (Raised)
            {
                _disposed = true;
                Raised.Remove(this);
            }
        }
    }
}
