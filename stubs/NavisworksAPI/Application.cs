// Stand-in for the Navisworks API, not the API: the application, its plug-in records and the
// plug-in base classes, as the plug-in calls them. The host sets the active document.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        /// <summary>
        /// Settable here so a host can install a document; in Navisworks the property is read-only
        /// and follows the document the product has open.
        /// </summary>
        public static Document ActiveDocument { get; set; }
        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();
        public static ApplicationVersion Version { get; } = new ApplicationVersion();
    }

    public class ApplicationVersion
    {
        /// <summary>
        /// A fixed name here whichever product runs; in Navisworks it names the running product.
        /// </summary>
        public string RuntimeProductName => "Navisworks Manage 2025";
    }

    public class ApplicationPlugins
    {
        private readonly Dictionary<string, PluginRecord> _records = new Dictionary<string, PluginRecord>();

        /// <summary>Finds a plug-in class of the loaded assemblies by "Name.DeveloperId" of its PluginAttribute.</summary>
        public PluginRecord FindPlugin(string id)
        {
            lock (_records)
            {
                if (_records.TryGetValue(id, out var found)) return found;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                    {
                        var a = t.GetCustomAttribute<PluginAttribute>();
                        if (a == null || a.Name + "." + a.DeveloperId != id) continue;
                        return _records[id] = typeof(DockPanePlugin).IsAssignableFrom(t) ? new DockPanePluginRecord(t) : new PluginRecord(t);
                    }
                }
                return null;
            }
        }
    }
}

namespace Autodesk.Navisworks.Api.Plugins
{
    public class PluginRecord
    {
        internal PluginRecord(Type type) { Type = type; }
        internal Type Type { get; }
        public Plugin LoadedPlugin { get; private set; }
        public Plugin LoadPlugin() => LoadedPlugin ?? (LoadedPlugin = (Plugin)Activator.CreateInstance(Type));
    }

    public class DockPanePluginRecord : PluginRecord
    {
        internal DockPanePluginRecord(Type type) : base(type) { }
        public new DockPanePlugin LoadedPlugin => (DockPanePlugin)base.LoadedPlugin;
        public new DockPanePlugin LoadPlugin() => (DockPanePlugin)base.LoadPlugin();
    }

    public abstract class Plugin { }

    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
    }

    public abstract class EventWatcherPlugin : Plugin
    {
        public virtual void OnLoaded() { }
        public virtual void OnUnloading() { }
    }

    /// <summary>The pane is created on first show; Visible shows or hides it where the host placed it.</summary>
    public abstract class DockPanePlugin : Plugin
    {
        private bool _visible;
        public Control Pane { get; private set; }
        public abstract Control CreateControlPane();
        public virtual void DestroyControlPane(Control pane) { }

        public bool Visible
        {
            get => _visible;
            set
            {
                _visible = value;
                if (value && Pane == null) Pane = CreateControlPane();
                if (Pane != null) Pane.Visible = value;
            }
        }

        public void ActivatePane() => Pane?.Focus();
    }

    [Flags]
    public enum PluginOptions { None = 0 }

    public enum AddInLocation { AddIn }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public PluginOptions Options { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location) { }
        public bool CanToggle { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DockPanePluginAttribute : Attribute
    {
        public DockPanePluginAttribute(int preferredWidth, int preferredHeight) { PreferredWidth = preferredWidth; PreferredHeight = preferredHeight; }
        public int PreferredWidth { get; }
        public int PreferredHeight { get; }
        public bool FixedSize { get; set; }
        public bool AutoScroll { get; set; }
    }
}
