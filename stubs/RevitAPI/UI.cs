// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using System.Collections.Concurrent;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Revit's Result also has Cancelled; this stub has only Failed and Succeeded.
    /// </summary>
    public enum Result { Failed = -1, Succeeded = 0 }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }
    /// <summary>
    /// Revit can also return Denied and TimedOut; this stub returns only Accepted or Pending.
    /// </summary>
    public enum ExternalEventRequest { Accepted, Pending }

    public class ExternalEvent
    {
        readonly IExternalEventHandler _h; int _pending;
        ExternalEvent(IExternalEventHandler h) { _h = h; }
        public static ExternalEvent Create(IExternalEventHandler h) => new ExternalEvent(h);
        /// <summary>Queues the handler; the host's idle loop runs it on its own thread.</summary>
        public ExternalEventRequest Raise()
        {
            if (Interlocked.Exchange(ref _pending, 1) == 1) return ExternalEventRequest.Pending;
            Host.Queue.Add(() => { Interlocked.Exchange(ref _pending, 0); _h.Execute(Host.UI); });
            return ExternalEventRequest.Accepted;
        }
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        internal UIApplication(ApplicationServices.Application app) { Application = app; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument => Application.ActiveDoc == null ? null : new UIDocument(Application.ActiveDoc);
    }
    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; }
        public Document Document { get; }
        public Selection.Selection Selection => new Selection.Selection(Document);
        public View ActiveView { get => Document.Active; set => Document.Active = value; }
        /// <summary>The ids the document was last asked to show.</summary>
        public void ShowElements(ICollection<ElementId> ids)
        {
            if (ids.Count == 0 || ids.Any(i => Document.GetElement(i) == null)) throw new ArgumentException("No element to show.");
            Document.Shown = ids.ToList();
        }
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication(ApplicationServices.ControlledApplication app) { ControlledApplication = app; }
        public ApplicationServices.ControlledApplication ControlledApplication { get; }
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
        internal readonly List<RibbonPanel> Panels = new();
        public RibbonPanel CreateRibbonPanel(string name)
        {
            if (Panels.Any(p => p.Name == name)) throw new ArgumentException("A panel named '" + name + "' already exists.");
            var p = new RibbonPanel(name); Panels.Add(p); return p;
        }
        /// <summary>
        /// The arguments carry only the document here; Revit's ViewActivatedEventArgs also give the
        /// previous and current views, and this stub ignores previous.
        /// </summary>
        internal void RaiseViewActivated(View previous, View current) => ViewActivated?.Invoke(this, new Events.ViewActivatedEventArgs(current.Document));
    }
    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        internal readonly string Name;
        internal readonly List<PushButton> Items = new();
        public PushButton AddItem(PushButtonData data) { var b = new PushButton(data); Items.Add(b); return b; }
    }
    public class PushButtonData
    {
        internal string Name, Text, AssemblyName, ClassName;
        public PushButtonData(string name, string text, string assemblyName, string className) { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
        public string ToolTip { get; set; }
        /// <summary>Images are taken as plain objects: the host has no imaging library.</summary>
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }
    public class PushButton
    {
        internal PushButton(PushButtonData d) { Data = d; Name = d.Name; }
        internal readonly PushButtonData Data; internal readonly string Name;
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Writes the title and text to the console and returns Succeeded; Revit shows a modal
        /// dialog and returns a TaskDialogResult.
        /// </summary>
        public static Result Show(string title, string text) { Console.WriteLine("[" + title + "] " + text); return Result.Succeeded; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        readonly Document _doc;
        internal Selection(Document d) { _doc = d; }
        public ICollection<ElementId> GetElementIds() => _doc.Selected.Where(i => _doc.GetElement(i) != null).ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _doc.Selected = ids.ToList();
    }
}

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Revit also offers TransactionMode.ReadOnly; the attribute's constructor here ignores its
    /// mode.
    /// </summary>
    public enum TransactionMode { Manual }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { } }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(Application app) { App = app; }
        internal Application App { get; }
        public event EventHandler<DB.Events.DocumentClosingEventArgs> DocumentClosing;
        internal void RaiseClosing(Document d) => DocumentClosing?.Invoke(this, new DB.Events.DocumentClosingEventArgs(d));
    }
    public class Application
    {
        internal readonly List<Document> Docs = new();
        internal Document ActiveDoc;
        internal ControlledApplication Controlled;
        internal Application() { Controlled = new ControlledApplication(this); Create = new Creation.Application(); }
        public string VersionName => "Revit Stand-in " + VersionNumber;
        internal string VersionNumber => (typeof(Application).Assembly.GetName().Version.Major + 2000).ToString();
        internal string Username => Environment.UserName;
        public Creation.Application Create { get; }
        public string SharedParametersFilename { get; set; } = "";
        static readonly Dictionary<string, DefinitionFile> SharedFiles = new();
        /// <summary>
        /// Returns an empty DefinitionFile for each existing path, shared across calls, without
        /// reading the file; Revit parses the file's groups and definitions.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            lock (SharedFiles) return SharedFiles.TryGetValue(SharedParametersFilename, out var f) ? f : SharedFiles[SharedParametersFilename] = new DefinitionFile();
        }
        internal void Close(Document d) { Controlled.RaiseClosing(d); Docs.Remove(d); if (ActiveDoc == d) ActiveDoc = Docs.FirstOrDefault(x => !x.IsLinked); }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.UI;

    /// <summary>The host's side: the running application, its documents and its single main thread's queue of work.</summary>
    internal static class Host
    {
        internal static BlockingCollection<Action> Queue = new();
        internal static ApplicationServices.Application App;
        internal static UIApplication UI;
        internal static UIControlledApplication UIC;
        static Host() => Reset();
        /// <summary>A fresh application with no documents, as at the host's start.</summary>
        internal static void Reset() { App = new(); UI = new(App); UIC = new(App.Controlled); }
        internal static Document Open(string title) { var d = Template.New(App, title); App.Docs.Add(d); return d; }
        internal static Document Find(string title) => App.Docs.FirstOrDefault(d => d.Title == title);
        internal static RevitLinkInstance Link(Document host, Document linked, Transform t) => Template.Link(host, linked, t);
        /// <summary>Makes the document active and raises ViewActivated for its active view.</summary>
        internal static void Activate(Document d)
        {
            var prev = App.ActiveDoc?.Active;
            App.ActiveDoc = d;
            UIC.RaiseViewActivated(prev, d.Active);
        }
        internal static void Close(Document d) => App.Close(d);
        /// <summary>Runs the ribbon button's command as a click would.</summary>
        internal static Result Click()
        {
            var b = UIC.Panels.SelectMany(p => p.Items).First();
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.Location == b.Data.AssemblyName) ?? System.Reflection.Assembly.LoadFrom(b.Data.AssemblyName);
            var cmd = (IExternalCommand)Activator.CreateInstance(asm.GetType(b.Data.ClassName, true));
            string msg = "";
            return cmd.Execute(new ExternalCommandData(UI), ref msg, new ElementSet());
        }
        /// <summary>Runs queued work until the token is cancelled (one thread, like the host's main thread).</summary>
        internal static void RunIdle(CancellationToken stop)
        {
            try
            {
                foreach (var work in Queue.GetConsumingEnumerable(stop))
                    try { work(); } catch (Exception ex) { Console.Error.WriteLine("[host] " + ex.Message); }
            }
            catch (OperationCanceledException) { }
        }
        /// <summary>Runs an action on the idle loop and waits for it.</summary>
        internal static T Invoke<T>(Func<T> f)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Queue.Add(() => { try { done.SetResult(f()); } catch (Exception ex) { done.SetException(ex); } });
            return done.Task.GetAwaiter().GetResult();
        }
    }
}
